/*
 * Lets the user choose between replacing previous installations and installing alongside them. The
 * click handlers store the choice in InstallationType and EnvOptions, then close the control. Both
 * properties start with the Replace values, so reading them without any click gives Replace with
 * ClearAll set to true.
 */
using System;
using System.Windows.Forms;
using PrinoDor.Installer.Lib;

namespace PrinoDor.Installer.UI
{
    public class ControlInstallOptions : ControlBase
    {
        public ControlInstallOptions() : base()
        {
        }

        public InstallationType InstallationType { get; set; } = InstallationType.Replace;
        public EnvOptions EnvOptions { get; set; } = new EnvOptions() { Append = true, Edit = true, ClearAll = true };

        Panel panelToolbox;
        Button buttonBack;
        TabControl tabControl1;
        TabPage tabPage1;
        private Panel panel1;
        private Label labelAlongside;
        private Button buttonAlongside;
        private Label labelReplace;
        private Button buttonReplace;
        private Panel panel;

        public override void InitializeComponent()
        {
            base.InitializeComponent();

            panel = new Panel();
            panelToolbox = new Panel();
            buttonBack = new Button();
            tabControl1 = new TabControl();
            tabPage1 = new TabPage();
            panel1 = new Panel();
            labelAlongside = new Label();
            buttonAlongside = new Button();
            labelReplace = new Label();
            buttonReplace = new Button();
            mainPanel.SuspendLayout();
            panel.SuspendLayout();
            panelToolbox.SuspendLayout();
            tabControl1.SuspendLayout();
            tabPage1.SuspendLayout();
            panel1.SuspendLayout();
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
            panel.Controls.Add(tabControl1);
            panel.Dock = System.Windows.Forms.DockStyle.Fill;
            panel.Location = new System.Drawing.Point(0, 0);
            panel.Name = "panel";
            panel.Size = new System.Drawing.Size(484, 361);
            panel.TabIndex = 0;
            // 
            // panelToolbox
            // 
            panelToolbox.BackColor = System.Drawing.Color.LightGray;
            panelToolbox.Controls.Add(buttonBack);
            panelToolbox.Dock = System.Windows.Forms.DockStyle.Bottom;
            panelToolbox.Location = new System.Drawing.Point(0, 321);
            panelToolbox.Name = "panelToolbox";
            panelToolbox.Padding = new System.Windows.Forms.Padding(5);
            panelToolbox.Size = new System.Drawing.Size(484, 40);
            panelToolbox.TabIndex = 1;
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
            // tabControl1
            // 
            tabControl1.Controls.Add(tabPage1);
            tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            tabControl1.Location = new System.Drawing.Point(0, 0);
            tabControl1.Name = "tabControl1";
            tabControl1.SelectedIndex = 0;
            tabControl1.Size = new System.Drawing.Size(484, 361);
            tabControl1.TabIndex = 2;
            // 
            // tabPage1
            // 
            tabPage1.Controls.Add(panel1);
            tabPage1.Location = new System.Drawing.Point(4, 22);
            tabPage1.Name = "tabPage1";
            tabPage1.Padding = new System.Windows.Forms.Padding(3);
            tabPage1.Size = new System.Drawing.Size(476, 335);
            tabPage1.TabIndex = 0;
            tabPage1.Text = "Install Type";
            tabPage1.UseVisualStyleBackColor = true;
            // 
            // panel1
            // 
            panel1.Controls.Add(labelAlongside);
            panel1.Controls.Add(buttonAlongside);
            panel1.Controls.Add(labelReplace);
            panel1.Controls.Add(buttonReplace);
            panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            panel1.Location = new System.Drawing.Point(3, 3);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(470, 329);
            panel1.TabIndex = 0;
            // 
            // labelAlongside
            // 
            labelAlongside.AutoSize = true;
            labelAlongside.Location = new System.Drawing.Point(18, 191);
            labelAlongside.Name = "labelAlongside";
            labelAlongside.Size = new System.Drawing.Size(126, 13);
            labelAlongside.TabIndex = 3;
            labelAlongside.Text = "Install new one alongside";
            // 
            // buttonAlongside
            // 
            buttonAlongside.Location = new System.Drawing.Point(21, 142);
            buttonAlongside.Name = "buttonAlongside";
            buttonAlongside.Size = new System.Drawing.Size(125, 46);
            buttonAlongside.TabIndex = 2;
            buttonAlongside.Text = "Alongside";
            buttonAlongside.UseVisualStyleBackColor = true;
            buttonAlongside.Click += buttonAlongside_Click;
            // 
            // labelReplace
            // 
            labelReplace.AutoEllipsis = true;
            labelReplace.AutoSize = true;
            labelReplace.Location = new System.Drawing.Point(17, 81);
            labelReplace.Name = "labelReplace";
            labelReplace.Size = new System.Drawing.Size(155, 17);
            labelReplace.TabIndex = 1;
            labelReplace.Text = "Remove previous installations";
            labelReplace.UseCompatibleTextRendering = true;
            // 
            // buttonReplace
            // 
            buttonReplace.Location = new System.Drawing.Point(20, 36);
            buttonReplace.Name = "buttonReplace";
            buttonReplace.Size = new System.Drawing.Size(127, 42);
            buttonReplace.TabIndex = 0;
            buttonReplace.Text = "Replace";
            buttonReplace.UseVisualStyleBackColor = true;
            buttonReplace.Click += buttonReplace_Click;
            // 
            // ControlInstallOptions
            // 
            Name = "ControlInstallOptions";
            Size = new System.Drawing.Size(484, 361);
            mainPanel.ResumeLayout(false);
            panel.ResumeLayout(false);
            panelToolbox.ResumeLayout(false);
            tabControl1.ResumeLayout(false);
            tabPage1.ResumeLayout(false);
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);

        }

        private void buttonReplace_Click(object sender, EventArgs e)
        {
            InstallationType = InstallationType.Replace;
            // These values match the property defaults, so clicking Replace gives the same result
            // as making no choice.
            EnvOptions = new EnvOptions() { Append = true, Edit = true, ClearAll = true };

            // Both properties are assigned before Close, so code that reads them after the control
            // closes sees the new choice.
            this.Close();
        }

        private void buttonAlongside_Click(object sender, EventArgs e)
        {
            InstallationType = InstallationType.AlongSide;
            // The only difference from Replace is ClearAll, which is false here. Append and Edit
            // stay true.
            EnvOptions = new EnvOptions() { Append = true, Edit = true, ClearAll = false };

            this.Close();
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
