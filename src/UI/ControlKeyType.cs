/*
 * Asks whether the user has a license key or a token, stores the answer in KeyType and closes the
 * control. KeyType keeps its enum default until one of the two buttons is clicked. As on the other
 * pages, the Back button follows the attached back action.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PrinoDor.Installer.Lib;

namespace PrinoDor.Installer.UI
{
    public class ControlKeyType : ControlBase
    {
        public KeyType KeyType { get; private set; }

        public ControlKeyType() : base()
        {
        }

        Button buttonToken;
        Button buttonLicenceKey;
        Panel panelToolbox;
        Panel panel;
        Button buttonBack;

        public override void InitializeComponent()
        {
            base.InitializeComponent();

            panel = new Panel();
            panelToolbox = new Panel();
            buttonLicenceKey = new Button();
            buttonToken = new Button();
            buttonBack = new Button();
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
            panel.Controls.Add(panelToolbox);
            panel.Controls.Add(buttonLicenceKey);
            panel.Controls.Add(buttonToken);
            panel.Dock = System.Windows.Forms.DockStyle.Fill;
            panel.Location = new System.Drawing.Point(0, 0);
            panel.Name = "panel";
            panel.Size = new System.Drawing.Size(484, 361);
            panel.TabIndex = 0;
            // 
            // panelToolbox
            // 
            panelToolbox.Controls.Add(buttonBack);
            panelToolbox.Dock = System.Windows.Forms.DockStyle.Bottom;
            panelToolbox.Location = new System.Drawing.Point(0, 321);
            panelToolbox.Name = "panelToolbox";
            panelToolbox.Size = new System.Drawing.Size(484, 40);
            panelToolbox.TabIndex = 2;
            panelToolbox.Padding = new System.Windows.Forms.Padding(5);
            // 
            // buttonLicenceKey
            // 
            buttonLicenceKey.Location = new System.Drawing.Point(27, 74);
            buttonLicenceKey.Name = "buttonLicenceKey";
            buttonLicenceKey.Size = new System.Drawing.Size(138, 46);
            buttonLicenceKey.TabIndex = 1;
            buttonLicenceKey.Text = "I have a license key";
            buttonLicenceKey.UseVisualStyleBackColor = true;
            buttonLicenceKey.Click += buttonLicenceKey_Click;
            // 
            // buttonToken
            // 
            buttonToken.Location = new System.Drawing.Point(28, 156);
            buttonToken.Name = "buttonToken";
            buttonToken.Size = new System.Drawing.Size(136, 46);
            buttonToken.TabIndex = 0;
            buttonToken.Text = "I have a token";
            buttonToken.UseVisualStyleBackColor = true;
            buttonToken.Click += buttonToken_Click;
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
            // ControlKeyType
            // 
            Name = "ControlKeyType";
            Size = new System.Drawing.Size(484, 361);
            mainPanel.ResumeLayout(false);
            panel.ResumeLayout(false);
            ResumeLayout(false);
        }


        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Focus starts on the token option, so keyboard input begins on that button.
            buttonToken.Focus();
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

        private void buttonLicenceKey_Click(object sender, EventArgs e)
        {
            KeyType = KeyType.LicenceKey;

            // KeyType is assigned before Close, so it can be read once the control has closed.
            this.Close();
        }

        private void buttonToken_Click(object sender, EventArgs e)
        {
            KeyType = KeyType.Token;

            this.Close();
        }
    }
}
