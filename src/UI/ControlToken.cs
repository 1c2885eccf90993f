/*
 * Wizard step that collects a token and a save choice, read afterward through Token and SaveToken.
 * Typing enables Continue, which trims the text, rejects an empty result with an error box, and
 * otherwise stores it and closes; Back's visibility follows the attached back action.
 */
using System;
using System.Windows.Forms;

namespace PrinoDor.Installer.UI
{
    public class ControlToken : ControlBase
    {
        private Label label1;
        private TextBox textBoxToken;
        private FlowLayoutPanel flowLayoutPanel1;
        private Panel panelToolbox;
        private Button buttonContinue;
        private Button buttonBack;
        private CheckBox checkBoxSaveToken;
        private Panel panel;

        public string Token { get; private set; }
        /// <summary>
        /// Starts true to match the checkbox, which is checked by default and raises CheckedChanged
        /// only when toggled.
        /// </summary>
        public bool SaveToken { get; private set; } = true;

        public ControlToken() { }
        public ControlToken(string token)
        {
            Token = token;
            // Setting the text raises TextChanged, so a non-empty prefill already enables
            // Continue.
            textBoxToken.Text = token;
        }

        #region This region is designer generated code
        public override void InitializeComponent()
        {
            base.InitializeComponent();
            this.label1 = new System.Windows.Forms.Label();
            this.textBoxToken = new System.Windows.Forms.TextBox();
            this.panel = new System.Windows.Forms.Panel();
            this.panelToolbox = new System.Windows.Forms.Panel();
            this.buttonContinue = new System.Windows.Forms.Button();
            this.buttonBack = new System.Windows.Forms.Button();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.checkBoxSaveToken = new System.Windows.Forms.CheckBox();
            this.mainPanel.SuspendLayout();
            this.panel.SuspendLayout();
            this.panelToolbox.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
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
            this.label1.Location = new System.Drawing.Point(13, 10);
            this.label1.Margin = new System.Windows.Forms.Padding(13, 10, 3, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(88, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Enter your token:";
            // 
            // textBoxToken
            // 
            this.textBoxToken.Location = new System.Drawing.Point(13, 26);
            this.textBoxToken.Margin = new System.Windows.Forms.Padding(13, 3, 3, 3);
            this.textBoxToken.Name = "textBoxToken";
            this.textBoxToken.Size = new System.Drawing.Size(290, 20);
            this.textBoxToken.TabIndex = 0;
            this.textBoxToken.TextChanged += new System.EventHandler(this.TextBoxToken_TextChanged);
            // 
            // panel
            // 
            this.panel.Controls.Add(this.panelToolbox);
            this.panel.Controls.Add(this.flowLayoutPanel1);
            this.panel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel.Location = new System.Drawing.Point(0, 0);
            this.panel.Name = "panel";
            this.panel.Size = new System.Drawing.Size(484, 361);
            this.panel.TabIndex = 0;
            // 
            // panelToolbox
            // 
            this.panelToolbox.Controls.Add(this.buttonContinue);
            this.panelToolbox.Controls.Add(this.buttonBack);
            this.panelToolbox.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelToolbox.Location = new System.Drawing.Point(0, 321);
            this.panelToolbox.Margin = new System.Windows.Forms.Padding(13, 3, 3, 3);
            this.panelToolbox.Name = "panelToolbox";
            this.panelToolbox.Padding = new System.Windows.Forms.Padding(5, 5, 5, 5);
            this.panelToolbox.Size = new System.Drawing.Size(484, 40);
            this.panelToolbox.TabIndex = 4;
            // 
            // buttonContinue
            // 
            this.buttonContinue.Dock = System.Windows.Forms.DockStyle.Right;
            this.buttonContinue.Enabled = false;
            this.buttonContinue.Location = new System.Drawing.Point(404, 5);
            this.buttonContinue.Margin = new System.Windows.Forms.Padding(0, 0, 10, 0);
            this.buttonContinue.Name = "buttonContinue";
            this.buttonContinue.Size = new System.Drawing.Size(75, 30);
            this.buttonContinue.TabIndex = 2;
            this.buttonContinue.Text = "Continue";
            this.buttonContinue.UseVisualStyleBackColor = true;
            this.buttonContinue.Click += new System.EventHandler(this.buttonContinue_Click);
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
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Controls.Add(this.label1);
            this.flowLayoutPanel1.Controls.Add(this.textBoxToken);
            this.flowLayoutPanel1.Controls.Add(this.checkBoxSaveToken);
            this.flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.flowLayoutPanel1.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(484, 171);
            this.flowLayoutPanel1.TabIndex = 3;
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
            // ControlToken
            // 
            this.Name = "ControlToken";
            this.Size = new System.Drawing.Size(484, 361);
            this.Controls.SetChildIndex(this.mainPanel, 0);
            this.mainPanel.ResumeLayout(false);
            this.panel.ResumeLayout(false);
            this.panelToolbox.ResumeLayout(false);
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion

        private void TextBoxToken_TextChanged(object sender, EventArgs e)
        {
            // Only emptiness is checked here; whitespace-only text enables the button and is
            // caught by the trim on click.
            buttonContinue.Enabled = !string.IsNullOrEmpty(textBoxToken.Text);
        }

        private void ControlToken_Load(object sender, EventArgs e)
        {
            buttonContinue.Enabled = !string.IsNullOrEmpty(textBoxToken.Text);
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

            // Selecting all lets a prefilled token be replaced just by typing.
            textBoxToken.SelectAll();
            textBoxToken.Focus();
        }

        private void buttonContinue_Click(object sender, EventArgs e)
        {
            // For example, "  abc " is stored as "abc", while "   " trims to empty and shows the
            // error.
            var validatedToken = textBoxToken.Text.Trim();
            if (string.IsNullOrEmpty(validatedToken))
            {
                MessageBox.Show("Please enter a token.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Token = validatedToken;
            this.Close();
        }

        private void checkBoxSaveToken_CheckedChanged(object sender, EventArgs e)
        {
            SaveToken = checkBoxSaveToken.Checked;
        }
    }
}
