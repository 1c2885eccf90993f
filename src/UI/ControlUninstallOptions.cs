/*
 * Wizard step offering to keep or uninstall products; each button records the choice in Keep and
 * closes.
 */
using System;
using System.Windows.Forms;

namespace PrinoDor.Installer.UI
{
    public class ControlUninstallOptions : ControlBase
    {
        private Button buttonUninstall;
        private Button buttonKeep;
        private Panel panelToolbox;
        private Panel panel;
        private Button buttonBack;

        /// <summary>
        /// Stays false unless Keep products is clicked, so any close that bypasses both buttons
        /// reads as uninstall.
        /// </summary>
        public bool Keep { get; private set; }

        public ControlUninstallOptions()
        {
            // Hiding the toolbox also hides Back, whatever visibility AttachEventToBack or SetBack
            // later gives it.
            panelToolbox.Visible = false;
        }

        #region This region is designer generated code
        public override void InitializeComponent()
        {
            base.InitializeComponent();

            this.panel = new System.Windows.Forms.Panel();
            this.panelToolbox = new System.Windows.Forms.Panel();
            this.buttonKeep = new System.Windows.Forms.Button();
            this.buttonUninstall = new System.Windows.Forms.Button();
            this.buttonBack = new System.Windows.Forms.Button();
            this.mainPanel.SuspendLayout();
            this.panel.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainPanel
            // 
            this.mainPanel.Controls.Add(this.panel);
            this.mainPanel.Location = new System.Drawing.Point(0, 0);
            this.mainPanel.Size = new System.Drawing.Size(484, 361);
            // 
            // panel
            // 
            this.panel.Controls.Add(this.panelToolbox);
            this.panel.Controls.Add(this.buttonKeep);
            this.panel.Controls.Add(this.buttonUninstall);
            this.panel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel.Location = new System.Drawing.Point(0, 0);
            this.panel.Name = "panel";
            this.panel.Size = new System.Drawing.Size(484, 361);
            this.panel.TabIndex = 0;
            // 
            // panelToolbox
            // 
            this.panelToolbox.Controls.Add(this.buttonBack);
            this.panelToolbox.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelToolbox.Location = new System.Drawing.Point(0, 321);
            this.panelToolbox.Name = "panelToolbox";
            this.panelToolbox.Size = new System.Drawing.Size(484, 40);
            this.panelToolbox.TabIndex = 2;
            this.panelToolbox.Padding = new System.Windows.Forms.Padding(5, 5, 5, 5);
            // 
            // buttonKeep
            // 
            this.buttonKeep.Location = new System.Drawing.Point(27, 74);
            this.buttonKeep.Name = "buttonKeep";
            this.buttonKeep.Size = new System.Drawing.Size(138, 46);
            this.buttonKeep.TabIndex = 1;
            this.buttonKeep.Text = "Keep products";
            this.buttonKeep.UseVisualStyleBackColor = true;
            this.buttonKeep.Click += new System.EventHandler(this.buttonKeep_Click);
            // 
            // buttonUninstall
            // 
            this.buttonUninstall.Location = new System.Drawing.Point(28, 156);
            this.buttonUninstall.Name = "buttonUninstall";
            this.buttonUninstall.Size = new System.Drawing.Size(136, 46);
            this.buttonUninstall.TabIndex = 0;
            this.buttonUninstall.Text = "Uninstall products";
            this.buttonUninstall.UseVisualStyleBackColor = true;
            this.buttonUninstall.Click += new System.EventHandler(this.buttonUninstall_Click);
            // 
            // buttonBack
            // 
            this.buttonBack.Location = new System.Drawing.Point(103, 8);
            this.buttonBack.Name = "buttonBack";
            this.buttonBack.Size = new System.Drawing.Size(71, 24);
            this.buttonBack.TabIndex = 0;
            this.buttonBack.Text = "Back";
            this.buttonBack.UseVisualStyleBackColor = true;
            this.buttonBack.Dock = System.Windows.Forms.DockStyle.Left;

            this.buttonBack.Click += new System.EventHandler(this.ButtonBack_Click);
            // 
            // ControlUninstallAll
            // 
            this.Name = "ControlUninstallAll";
            this.Size = new System.Drawing.Size(484, 361);
            this.mainPanel.ResumeLayout(false);
            this.panel.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Focus starts on the uninstall option, so pressing Enter chooses it.
            buttonUninstall.Focus();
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

        private void buttonKeep_Click(object sender, EventArgs e)
        {
            Keep = true;
            Close();
        }

        private void buttonUninstall_Click(object sender, EventArgs e)
        {
            Keep = false;
            Close();
        }
    }
}
