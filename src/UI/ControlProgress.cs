/*
 * Shows a progress bar and a message line during an installer step.
 */
using System.Windows.Forms;

namespace PrinoDor.Installer.UI
{
    public class ControlProgress : ControlBase
    {
        private Label labelMessage;
        private ProgressBar progressBar;
        private FlowLayoutPanel flowLayoutPanel;
        private Panel panel;

        public ControlProgress()
        {
        }

        public override void InitializeComponent()
        {
            base.InitializeComponent();

            labelMessage = new Label();
            panel = new Panel();
            flowLayoutPanel = new FlowLayoutPanel();
            progressBar = new ProgressBar();
            this.mainPanel.SuspendLayout();
            this.panel.SuspendLayout();
            this.flowLayoutPanel.SuspendLayout();
            this.SuspendLayout();

            //
            // mainPanel
            //
            this.mainPanel.Controls.Add(this.panel);
            this.mainPanel.Location = new System.Drawing.Point(0, 0);
            this.mainPanel.Size = new System.Drawing.Size(484, 361);
            // 
            // labelMessage
            // 
            this.labelMessage.AutoSize = true;
            this.labelMessage.Dock = System.Windows.Forms.DockStyle.Left;
            this.labelMessage.Location = new System.Drawing.Point(10, 37);
            this.labelMessage.Margin = new System.Windows.Forms.Padding(10, 5, 3, 0);
            this.labelMessage.Name = "labelMessage";
            this.labelMessage.Size = new System.Drawing.Size(50, 13);
            this.labelMessage.TabIndex = 0;
            this.labelMessage.Text = "Message";
            // 
            // panel
            // 
            this.panel.Controls.Add(this.flowLayoutPanel);
            this.panel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel.Location = new System.Drawing.Point(0, 0);
            this.panel.Name = "panel";
            this.panel.Size = new System.Drawing.Size(484, 361);
            this.panel.TabIndex = 0;
            // 
            // flowLayoutPanel
            // 
            this.flowLayoutPanel.Controls.Add(this.progressBar);
            this.flowLayoutPanel.Controls.Add(this.labelMessage);
            this.flowLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this.flowLayoutPanel.Name = "flowLayoutPanel";
            this.flowLayoutPanel.Size = new System.Drawing.Size(484, 361);
            this.flowLayoutPanel.TabIndex = 2;
            // 
            // progressBar
            // 
            this.progressBar.Dock = System.Windows.Forms.DockStyle.Right;
            this.progressBar.Location = new System.Drawing.Point(10, 13);
            this.progressBar.Margin = new System.Windows.Forms.Padding(10, 13, 3, 3);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(301, 16);
            this.progressBar.TabIndex = 1;
            // 
            // ControlProgress
            // 
            this.Name = "ControlProgress";
            this.Size = new System.Drawing.Size(484, 361);
            this.mainPanel.ResumeLayout(false);
            this.panel.ResumeLayout(false);
            this.flowLayoutPanel.ResumeLayout(false);
            this.flowLayoutPanel.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Can be called from any thread; it re-invokes itself on the UI thread. The bar shows a
        /// 0–100 percentage. With max 4, step 3 gives 75, step 9 gives 100 and step -2 gives 0.
        /// </summary>
        public void UpdateProgress(string message, int step, int max)
        {
            if (InvokeRequired)
            {
                Invoke((System.Action)(() => UpdateProgress(message, step, max)));
                return;
            }
            var maxValue = System.Math.Max(max, 1);
            var stepValue = System.Math.Max(step, 0);

            if (stepValue > max)
            {
                stepValue = maxValue;
            }

            progressBar.Maximum = 100;
            progressBar.Value = System.Convert.ToInt32((stepValue * 1.0f/ maxValue) * 100);
            labelMessage.Text = message;
        }
    }
}
