/*
 * Wizard step asking whether to register or reuse the previous token; each button sets UsePrevious
 * accordingly and closes.
 */
using System;
using System.Windows.Forms;

namespace PrinoDor.Installer.UI
{
    public class ControlUsePrevious : ControlBase
    {
        private Button buttonUsePrevious;
        private Button buttonRegister;
        private Panel panel;

        public ControlUsePrevious() { }

        /// <summary>
        /// Stays false unless Use previous token is clicked, so a close by any other route means
        /// register.
        /// </summary>
        public bool UsePrevious { get; set; } = false;

        #region This region is designer generated code
        public override void InitializeComponent()
        {
            base.InitializeComponent();

            this.panel = new System.Windows.Forms.Panel();
            this.buttonRegister = new System.Windows.Forms.Button();
            this.buttonUsePrevious = new System.Windows.Forms.Button();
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
            this.panel.Controls.Add(this.buttonRegister);
            this.panel.Controls.Add(this.buttonUsePrevious);
            this.panel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel.Location = new System.Drawing.Point(0, 0);
            this.panel.Name = "panel";
            this.panel.Size = new System.Drawing.Size(484, 361);
            this.panel.TabIndex = 0;
            // 
            // buttonRegister
            // 
            this.buttonRegister.Location = new System.Drawing.Point(27, 74);
            this.buttonRegister.Name = "buttonRegister";
            this.buttonRegister.Size = new System.Drawing.Size(138, 46);
            this.buttonRegister.TabIndex = 1;
            this.buttonRegister.Text = "Register";
            this.buttonRegister.UseVisualStyleBackColor = true;
            this.buttonRegister.Click += new System.EventHandler(this.buttonRegister_Click);
            // 
            // buttonUsePrevious
            // 
            this.buttonUsePrevious.Location = new System.Drawing.Point(27, 150);
            this.buttonUsePrevious.Name = "buttonUsePrevious";
            this.buttonUsePrevious.Size = new System.Drawing.Size(136, 46);
            this.buttonUsePrevious.TabIndex = 0;
            this.buttonUsePrevious.Text = "Use previous token";
            this.buttonUsePrevious.UseVisualStyleBackColor = true;
            this.buttonUsePrevious.Click += new System.EventHandler(this.buttonUsePrevious_Click);
            // 
            // ControlRegisterOrPrevious
            // 
            this.Name = "ControlRegisterOrPrevious";
            this.Size = new System.Drawing.Size(484, 361);
            this.mainPanel.ResumeLayout(false);
            this.panel.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // The reuse choice gets initial focus, so pressing Enter selects it.
            buttonUsePrevious.Focus();
        }

        public void PrepareFocus()
        {
        }

        private void buttonRegister_Click(object sender, EventArgs e)
        {
            UsePrevious = false;
            Close();
        }

        private void buttonUsePrevious_Click(object sender, EventArgs e)
        {
            UsePrevious = true;
            Close();
        }
    }
}
