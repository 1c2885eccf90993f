/*
 * Base installer window: a fixed-size frame with a logo column on the left and a mainPanel that
 * derived screens fill. Its constructor calls the virtual InitializeComponent, so an override runs
 * before the derived constructor's body. The two show methods move the window onto a new STA
 * thread when called from a non-STA thread.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PrinoDor.Installer.UI
{
    public class FormBase : Form
    {
        private Panel leftPanel;
        private PictureBox pictureBoxLogo;
        protected Panel mainPanel;
        private Label labelPrinoDor;

        public FormBase()
        {
            InitializeComponent();
        }

        #region This region is designer generated code
        public virtual void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FormBase));
            this.leftPanel = new System.Windows.Forms.Panel();
            this.labelPrinoDor = new System.Windows.Forms.Label();
            this.pictureBoxLogo = new System.Windows.Forms.PictureBox();
            this.mainPanel = new System.Windows.Forms.Panel();
            this.leftPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // leftPanel
            // 
            this.leftPanel.Controls.Add(this.labelPrinoDor);
            this.leftPanel.Controls.Add(this.pictureBoxLogo);
            this.leftPanel.Dock = System.Windows.Forms.DockStyle.Left;
            this.leftPanel.ForeColor = System.Drawing.Color.Cornsilk;
            this.leftPanel.Location = new System.Drawing.Point(0, 0);
            this.leftPanel.Name = "leftPanel";
            this.leftPanel.Size = new System.Drawing.Size(149, 361);
            this.leftPanel.TabIndex = 0;
            // 
            // labelPrinoDor
            // 
            this.labelPrinoDor.BackColor = System.Drawing.SystemColors.Control;
            this.labelPrinoDor.Dock = System.Windows.Forms.DockStyle.Top;
            this.labelPrinoDor.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.labelPrinoDor.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelPrinoDor.ForeColor = System.Drawing.Color.Black;
            this.labelPrinoDor.Location = new System.Drawing.Point(0, 167);
            this.labelPrinoDor.Name = "labelPrinoDor";
            this.labelPrinoDor.Size = new System.Drawing.Size(149, 33);
            this.labelPrinoDor.TabIndex = 1;
            this.labelPrinoDor.Text = "PrinoDor";
            this.labelPrinoDor.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pictureBoxLogo
            // 
            this.pictureBoxLogo.Dock = System.Windows.Forms.DockStyle.Top;
            this.pictureBoxLogo.Image = global::PrinoDor.Installer.Properties.Resources.prinodor_icon_128x167;
            this.pictureBoxLogo.Location = new System.Drawing.Point(0, 0);
            this.pictureBoxLogo.Name = "pictureBoxLogo";
            this.pictureBoxLogo.Size = new System.Drawing.Size(149, 167);
            this.pictureBoxLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxLogo.TabIndex = 0;
            this.pictureBoxLogo.TabStop = false;
            // 
            // mainPanel
            // 
            this.mainPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainPanel.Location = new System.Drawing.Point(149, 0);
            this.mainPanel.Name = "mainPanel";
            this.mainPanel.Size = new System.Drawing.Size(335, 361);
            this.mainPanel.TabIndex = 1;
            // 
            // FormBase
            // 
            this.ClientSize = new System.Drawing.Size(484, 361);
            this.Controls.Add(this.mainPanel);
            this.Controls.Add(this.leftPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormBase";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "PrinoDor Installer";
            this.leftPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLogo)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

        public void ShowThreadSafe(Action act = null)
        {
            // Windows Forms needs an STA thread. From another thread, the form opens on a new STA
            // thread, which runs its message loop until the form closes, and the caller returns at once.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                Thread thr = new Thread(() =>
                {
                    base.Show();
                    // The one-second pause delays act after the window appears; act then runs on
                    // this new thread, not the caller's.
                    System.Threading.Thread.Sleep(1000);
                    act?.Invoke();
                    Application.Run(this);
                });
                thr.SetApartmentState(ApartmentState.STA);
                thr.Start();
            }
            else
            {
                base.Show();
                // On an STA thread the form depends on the caller's message loop, and act runs
                // right after showing.
                act?.Invoke();
            }
        }

        public DialogResult ShowDialogThreadSafe()
        {
            var ret = DialogResult.None;
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                Thread thr = new Thread(() =>
                {
                    ret = this.ShowDialog();
                });
                thr.SetApartmentState(ApartmentState.STA);
                thr.Start();
                // Join blocks the caller until the dialog closes and makes the dialog thread's
                // write to ret visible here.
                thr.Join();
            }
            else
            {
                ret = this.ShowDialog();
            }
            return ret;
        }
    }
}
