/*
 * Base page for the installer window. It creates a fill-docked mainPanel for subclasses to fill,
 * and it exposes OnClosed and OnBack handlers for the host. Close and Back each run their handler
 * once and then clear it, so repeated calls do nothing until a new handler is set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrinoDor.Installer.UI
{
    public class ControlBase : UserControl
    {
        protected Panel mainPanel;

        public EventHandler OnClosed;
        public EventHandler OnBack;

        /// <summary>
        /// InitializeComponent is virtual, so an override runs here, before the derived constructor
        /// body.
        /// </summary>
        public ControlBase() {
            InitializeComponent();
        }

        public virtual void InitializeComponent()
        {
            mainPanel = new Panel();
            mainPanel.SuspendLayout();
            SuspendLayout();
            // 
            // mainPanel
            // 
            mainPanel.Dock = DockStyle.Fill;
            mainPanel.Location = new Point(3, 89);
            mainPanel.Name = "mainPanel";
            mainPanel.Size = new Size(346, 293);
            mainPanel.TabIndex = 1;
            Controls.Add(mainPanel);
            mainPanel.ResumeLayout(false);
            ResumeLayout(false);
        }

        public void Close() {
            if (this.OnClosed != null) {
                this.OnClosed(this, EventArgs.Empty);
                this.OnClosed = null;
            }
        }

        public void Back()
        {
            if (this.OnBack != null)
            {
                this.OnBack(this, EventArgs.Empty);
                this.OnBack = null;
            }
        }

        public virtual void AttachEventToBack(System.Action act)
        {
            this.OnBack = (sender, e) =>
            {
                act();
            };
        }

        public virtual void SetBack(bool value)
        {
        }
    }
}
