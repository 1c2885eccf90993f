/*
 * Collects a license key and a save-token choice, which the caller reads through LicenseKey and
 * SaveToken. Register is enabled only while the text box holds text. On load, the box gets focus
 * with its text selected.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrinoDor.Installer.UI
{
    public class ControlRegister : ControlBase
    {
        public string LicenseKey { get; private set; }
        /// <summary>
        /// Starts true to match the checkbox, which begins checked; afterwards it follows
        /// CheckedChanged.
        /// </summary>
        public bool SaveToken { get; private set; } = true;
        private Label label1;
        private TextBox textBoxLicenseKey;
        private Button buttonRegister;
        private Button buttonBack;
        private FlowLayoutPanel flowLayoutPanel;
        private Panel panelToolbox;
        private CheckBox checkBoxSaveToken;
        private Panel panel;

        public ControlRegister()
        {
        }

        public ControlRegister(string licenceKey)
        {
            LicenseKey = licenceKey;
            this.textBoxLicenseKey.Text = licenceKey;
        }

        public override void InitializeComponent()
        {
            base.InitializeComponent();

            this.label1 = new System.Windows.Forms.Label();
            this.textBoxLicenseKey = new System.Windows.Forms.TextBox();
            this.buttonRegister = new System.Windows.Forms.Button();
            this.buttonBack = new System.Windows.Forms.Button();
            this.panel = new System.Windows.Forms.Panel();
            this.flowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.panelToolbox = new System.Windows.Forms.Panel();
            this.checkBoxSaveToken = new System.Windows.Forms.CheckBox();
            this.mainPanel.SuspendLayout();
            this.panel.SuspendLayout();
            this.flowLayoutPanel.SuspendLayout();
            this.panelToolbox.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainPanel
            // 
            this.mainPanel.Controls.Add(this.panel);
            this.mainPanel.Location = new System.Drawing.Point(0, 0);
            this.mainPanel.Size = new System.Drawing.Size(484, 361);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(3, 0);
            this.label1.Name = "label1";
            this.label1.Padding = new System.Windows.Forms.Padding(10, 10, 0, 0);
            this.label1.Size = new System.Drawing.Size(124, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "Enter your license key:";
            // 
            // textBoxLicenseKey
            // 
            this.textBoxLicenseKey.Location = new System.Drawing.Point(13, 26);
            this.textBoxLicenseKey.Margin = new System.Windows.Forms.Padding(13, 3, 3, 3);
            this.textBoxLicenseKey.Name = "textBoxLicenseKey";
            this.textBoxLicenseKey.Size = new System.Drawing.Size(290, 20);
            this.textBoxLicenseKey.TabIndex = 1;
            this.textBoxLicenseKey.TextChanged += new System.EventHandler(this.TextBoxLicenseKey_TextChanged);
            // 
            // buttonRegister
            // 
            this.buttonRegister.Dock = System.Windows.Forms.DockStyle.Right;
            this.buttonRegister.Location = new System.Drawing.Point(404, 5);
            this.buttonRegister.Margin = new System.Windows.Forms.Padding(0, 0, 10, 0);
            this.buttonRegister.Name = "buttonRegister";
            this.buttonRegister.Size = new System.Drawing.Size(75, 30);
            this.buttonRegister.TabIndex = 2;
            this.buttonRegister.Text = "Register";
            this.buttonRegister.UseVisualStyleBackColor = true;
            this.buttonRegister.Click += new System.EventHandler(this.buttonRegister_Click);
            // 
            // buttonBack
            // 
            this.buttonBack.Dock = System.Windows.Forms.DockStyle.Left;
            this.buttonBack.Location = new System.Drawing.Point(5, 5);
            this.buttonBack.Name = "buttonBack";
            this.buttonBack.Size = new System.Drawing.Size(71, 30);
            this.buttonBack.TabIndex = 0;
            this.buttonBack.Text = "Back";
            this.buttonBack.UseVisualStyleBackColor = true;
            this.buttonBack.Click += new System.EventHandler(this.ButtonBack_Click);
            // 
            // panel
            // 
            this.panel.Controls.Add(this.flowLayoutPanel);
            this.panel.Controls.Add(this.panelToolbox);
            this.panel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel.Location = new System.Drawing.Point(0, 0);
            this.panel.Name = "panel";
            this.panel.Size = new System.Drawing.Size(484, 361);
            this.panel.TabIndex = 0;
            // 
            // flowLayoutPanel
            // 
            this.flowLayoutPanel.Controls.Add(this.label1);
            this.flowLayoutPanel.Controls.Add(this.textBoxLicenseKey);
            this.flowLayoutPanel.Controls.Add(this.checkBoxSaveToken);
            this.flowLayoutPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.flowLayoutPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this.flowLayoutPanel.Name = "flowLayoutPanel";
            this.flowLayoutPanel.Size = new System.Drawing.Size(484, 147);
            this.flowLayoutPanel.TabIndex = 3;
            // 
            // panelToolbox
            // 
            this.panelToolbox.Controls.Add(this.buttonRegister);
            this.panelToolbox.Controls.Add(this.buttonBack);
            this.panelToolbox.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelToolbox.Location = new System.Drawing.Point(0, 321);
            this.panelToolbox.Margin = new System.Windows.Forms.Padding(13, 3, 3, 3);
            this.panelToolbox.Name = "panelToolbox";
            this.panelToolbox.Padding = new System.Windows.Forms.Padding(5);
            this.panelToolbox.Size = new System.Drawing.Size(484, 40);
            this.panelToolbox.TabIndex = 3;
            // 
            // checkBoxSaveToken
            // 
            this.checkBoxSaveToken.AutoSize = true;
            this.checkBoxSaveToken.Checked = true;
            this.checkBoxSaveToken.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxSaveToken.Dock = System.Windows.Forms.DockStyle.Right;
            this.checkBoxSaveToken.Location = new System.Drawing.Point(222, 52);
            this.checkBoxSaveToken.Name = "checkBoxSaveToken";
            this.checkBoxSaveToken.Size = new System.Drawing.Size(81, 17);
            this.checkBoxSaveToken.TabIndex = 2;
            this.checkBoxSaveToken.Text = "Save token";
            this.checkBoxSaveToken.UseVisualStyleBackColor = true;
            this.checkBoxSaveToken.CheckedChanged += new System.EventHandler(this.checkBoxSaveToken_CheckedChanged);
            // 
            // ControlRegister
            // 
            this.Name = "ControlRegister";
            this.Size = new System.Drawing.Size(484, 361);
            this.Controls.SetChildIndex(this.mainPanel, 0);
            this.mainPanel.ResumeLayout(false);
            this.panel.ResumeLayout(false);
            this.flowLayoutPanel.ResumeLayout(false);
            this.flowLayoutPanel.PerformLayout();
            this.panelToolbox.ResumeLayout(false);
            this.ResumeLayout(false);
            this.Load += new System.EventHandler(this.ControlRegister_Load);
        }

        private void TextBoxLicenseKey_TextChanged(object sender, EventArgs e)
        {
            buttonRegister.Enabled = !string.IsNullOrEmpty(textBoxLicenseKey.Text);
        }

        private void ControlRegister_Load(object sender, EventArgs e)
        {
            buttonRegister.Enabled = !string.IsNullOrEmpty(textBoxLicenseKey.Text);
        }

        /// <summary>
        /// Trims before checking, so spaces alone enable the button but are rejected here.
        /// LicenseKey is set, and the step closes, only for a non-empty key.
        /// </summary>
        private void buttonRegister_Click(object sender, EventArgs e)
        {
            var licenseKey = textBoxLicenseKey.Text.Trim();

            if (string.IsNullOrEmpty(licenseKey))
            {
                MessageBox.Show("Please enter a license key.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            LicenseKey = licenseKey;
            Close();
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

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Selecting any prefilled key lets typing replace it at once.
            textBoxLicenseKey.SelectAll();
            textBoxLicenseKey.Focus();
        }

        private void checkBoxSaveToken_CheckedChanged(object sender, EventArgs e)
        {
            this.SaveToken = checkBoxSaveToken.Checked;
        }
    }
}
