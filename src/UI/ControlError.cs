/*
 * Shows an error message in a read-only multiline text box that fills the control, above a bottom
 * strip holding a Back button. The message can be given to the constructor or replaced later
 * through Show.
 */
using System;
using System.Windows.Forms;

namespace PrinoDor.Installer.UI
{
    public class ControlError : ControlBase
    {
        TextBox textBoxError;

        public string LicenseKey { get; private set; }

        public ControlError()
            : base()
        { }

        public ControlError(string error)
            : this()
        {
            textBoxError.Text = error;
        }

        Panel panelToolbox;

        Panel panel;

        Button buttonBack;

        public void Show(string error)
        {
            textBoxError.Text = error;
        }

        public override void InitializeComponent()
        {
            base.InitializeComponent();

            panel = new Panel();
            textBoxError = new TextBox();
            buttonBack = new Button();
            panelToolbox = new Panel();
            mainPanel.SuspendLayout();
            panel.SuspendLayout();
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
            panel.Controls.Add(textBoxError);
            panel.Controls.Add(panelToolbox);
            panel.Dock = System.Windows.Forms.DockStyle.Fill;
            panel.Location = new System.Drawing.Point(0, 0);
            panel.Name = "panel";
            panel.Size = new System.Drawing.Size(484, 361);
            panel.TabIndex = 0;
            // 
            // textBoxError
            // 
            textBoxError.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            textBoxError.Dock = System.Windows.Forms.DockStyle.Fill;
            textBoxError.Location = new System.Drawing.Point(0, 0);
            textBoxError.Multiline = true;
            textBoxError.Name = "textBoxError";
            textBoxError.ReadOnly = true;
            textBoxError.Size = new System.Drawing.Size(484, 361);
            textBoxError.TabIndex = 1;
            textBoxError.Text = "Error Occured";
            // 
            // buttonBack
            // 
            buttonBack.Location = new System.Drawing.Point(103, 8);
            buttonBack.Name = "buttonBack";
            buttonBack.Size = new System.Drawing.Size(71, 24);
            buttonBack.TabIndex = 0;
            buttonBack.Text = "Back";
            buttonBack.UseVisualStyleBackColor = true;
            buttonBack.Dock = System.Windows.Forms.DockStyle.Left;
            buttonBack.Click += ButtonBack_Click;
            // 
            // panelToolbox
            // 
            panelToolbox.Dock = System.Windows.Forms.DockStyle.Bottom;
            panelToolbox.Location = new System.Drawing.Point(0, 261);
            panelToolbox.Name = "panelToolbox";
            panelToolbox.Size = new System.Drawing.Size(484, 40);
            panelToolbox.TabIndex = 2;
            panelToolbox.Padding = new System.Windows.Forms.Padding(5);
            panelToolbox.Controls.Add(buttonBack);

            // 
            // ControlError
            // 
            Name = "ControlError";
            Size = new System.Drawing.Size(484, 361);
            Controls.SetChildIndex(mainPanel, 0);
            mainPanel.ResumeLayout(false);
            panel.ResumeLayout(false);
            panel.PerformLayout();
            ResumeLayout(false);
        }


        private void ButtonBack_Click(object sender, EventArgs e)
        {
            Back();
        }

        public override void AttachEventToBack(Action act)
        {
            base.AttachEventToBack(act);

            // The Back button is shown only when a non-null action is attached, and SetBack can
            // override that afterwards.
            buttonBack.Visible = act != null;
        }

        public override void SetBack(bool value)
        {
            buttonBack.Visible = value;
        }


    }
}
