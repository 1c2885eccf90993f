/*
 * Shows a status message in a top label over a centred loader image, with a Back button in a
 * bottom strip. The image is assigned on Load, not while the layout is built. ShowInfo may be
 * called from any thread.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using PrinoDor.Installer.Properties;

namespace PrinoDor.Installer.UI
{
    public class ControlInfo : ControlBase
    {

        Label labelInfo;

        public ControlInfo()
            : base()
        { }

        Panel panelToolbox;

        Panel panel;

        Panel panelImage;

        PictureBox pictureBox;

        Button buttonBack;

        public override void InitializeComponent()
        {
            base.InitializeComponent();

            panel = new Panel();
            labelInfo = new Label();
            panelToolbox = new Panel();
            buttonBack = new Button();
            panelImage = new Panel();
            pictureBox = new PictureBox();
            mainPanel.SuspendLayout();
            panel.SuspendLayout();
            panelToolbox.SuspendLayout();
            panelImage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(pictureBox)).BeginInit();
            SuspendLayout();
            // 
            // mainPanel
            // 
            mainPanel.Controls.Add(panel);
            mainPanel.Location = new System.Drawing.Point(0, 0);
            mainPanel.Size = new System.Drawing.Size(484, 361);
            // 
            // panel
            // 
            panel.Controls.Add(labelInfo);
            panel.Controls.Add(panelToolbox);
            panel.Controls.Add(panelImage);
            panel.Dock = System.Windows.Forms.DockStyle.Fill;
            panel.Location = new System.Drawing.Point(0, 0);
            panel.Name = "panel";
            panel.Size = new System.Drawing.Size(484, 361);
            panel.TabIndex = 0;
            // 
            // labelInfo
            // 
            labelInfo.Dock = System.Windows.Forms.DockStyle.Top;
            labelInfo.Font = new System.Drawing.Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            labelInfo.Location = new System.Drawing.Point(0, 0);
            labelInfo.Name = "labelInfo";
            labelInfo.Padding = new Padding(10);
            labelInfo.Size = new Size(484, 63);
            labelInfo.TabIndex = 1;
            labelInfo.Text = "Events Occured";
            labelInfo.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // panelToolbox
            // 
            panelToolbox.Controls.Add(buttonBack);
            panelToolbox.Dock = System.Windows.Forms.DockStyle.Bottom;
            panelToolbox.Location = new System.Drawing.Point(0, 321);
            panelToolbox.Name = "panelToolbox";
            panelToolbox.Padding = new System.Windows.Forms.Padding(5);
            panelToolbox.Size = new System.Drawing.Size(484, 40);
            panelToolbox.TabIndex = 2;
            // 
            // buttonBack
            // 
            buttonBack.Dock = System.Windows.Forms.DockStyle.Left;
            buttonBack.Location = new System.Drawing.Point(5, 5);
            buttonBack.Name = "buttonBack";
            buttonBack.Size = new System.Drawing.Size(71, 30);
            buttonBack.TabIndex = 0;
            buttonBack.Text = "Back";
            buttonBack.UseVisualStyleBackColor = true;
            buttonBack.Click += ButtonBack_Click;
            // 
            // panelImage
            // 
            panelImage.Controls.Add(pictureBox);
            panelImage.Dock = System.Windows.Forms.DockStyle.Fill;
            panelImage.Location = new System.Drawing.Point(0, 0);
            panelImage.Name = "panelImage";
            panelImage.Size = new System.Drawing.Size(484, 361);
            panelImage.TabIndex = 3;
            // 
            // pictureBox
            // 
            pictureBox.Dock = System.Windows.Forms.DockStyle.Fill;
            pictureBox.InitialImage = null;
            pictureBox.Location = new System.Drawing.Point(0, 0);
            pictureBox.Name = "pictureBox";
            pictureBox.Size = new System.Drawing.Size(484, 361);
            pictureBox.TabIndex = 0;
            pictureBox.TabStop = false;
            pictureBox.SizeMode = PictureBoxSizeMode.CenterImage;
            // 
            // ControlInfo
            // 
            Name = "ControlInfo";
            Size = new System.Drawing.Size(484, 361);
            Controls.SetChildIndex(mainPanel, 0);
            mainPanel.ResumeLayout(false);
            panel.ResumeLayout(false);
            panelToolbox.ResumeLayout(false);
            panelImage.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(pictureBox)).EndInit();
            ResumeLayout(false);
            this.Load += ControlInfo_Load;
        }


        public void ControlInfo_Load(object sender, EventArgs e)
        {
            pictureBox.Image = Resources.loader;
        }


        public void ShowInfo(string info)
        {
            // From a worker thread the call re-runs itself on the label's owning thread, because
            // WinForms controls must only be changed on that thread.
            if (labelInfo.InvokeRequired)
                labelInfo.Invoke(new Action(() => ShowInfo(info)));
            else
            {
                labelInfo.Text = info;
                // Refresh repaints the label at once, so the new text appears even if the UI
                // thread stays busy afterwards.
                labelInfo.Refresh();
            }
        }

        private void ButtonBack_Click(object sender, EventArgs e)
        {
            Back();
        }

        public override void AttachEventToBack(Action act)
        {
            base.AttachEventToBack(act);

            buttonBack.Visible = act != null;
        }

        public override void SetBack(bool value)
        {
            buttonBack.Visible = value;
        }

    }
}
