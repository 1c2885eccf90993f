/*
 * Page that collects per-file settings before installation. LoadData walks products, versions,
 * subversions and files, skips files that IsDotNetFile accepts, and adds one tab with a
 * ControlConfigureOptions for each file whose MustInstall flag is true. Continue stays disabled
 * until a tab reports it has loaded its modules. Clicking it asks every tab to write its data and
 * then closes the page, and any exception is shown in a message box while the page stays open.
 * Back is visible only when a back action is attached.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PrinoDor.Installer.Lib;

namespace PrinoDor.Installer.UI
{
    public class ControlConfigure : ControlBase
    {
        private Panel panelContent;
        private TabControl tabControlFiles;

        private Panel panelToolbox;
        private Button buttonUpdate;
        private Button buttonBack;
        public ControlConfigure()
        {
        }

        public override void InitializeComponent()
        {
            base.InitializeComponent();
            this.panelContent = new System.Windows.Forms.Panel();
            this.tabControlFiles = new System.Windows.Forms.TabControl();
            this.panelToolbox = new System.Windows.Forms.Panel();
            this.buttonUpdate = new System.Windows.Forms.Button();
            this.buttonBack = new System.Windows.Forms.Button();
            this.mainPanel.SuspendLayout();
            this.panelContent.SuspendLayout();
            this.panelToolbox.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainPanel
            // 
            this.mainPanel.Controls.Add(this.panelContent);
            this.mainPanel.Location = new System.Drawing.Point(298, 0);
            this.mainPanel.Size = new System.Drawing.Size(186, 361);
            // 
            // panelContent
            // 
            this.panelContent.Controls.Add(this.tabControlFiles);
            this.panelContent.Controls.Add(this.panelToolbox);
            this.panelContent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelContent.Location = new System.Drawing.Point(0, 0);
            this.panelContent.Name = "panelContent";
            this.panelContent.Size = new System.Drawing.Size(186, 361);
            this.panelContent.TabIndex = 0;
            // 
            // tabControlFiles
            // 
            this.tabControlFiles.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlFiles.Location = new System.Drawing.Point(0, 0);
            this.tabControlFiles.Name = "tabControlFiles";
            this.tabControlFiles.SelectedIndex = 0;
            this.tabControlFiles.Size = new System.Drawing.Size(186, 321);
            this.tabControlFiles.TabIndex = 1;
            // 
            // panelToolbox
            // 
            this.panelToolbox.Controls.Add(this.buttonUpdate);
            this.panelToolbox.Controls.Add(this.buttonBack);
            this.panelToolbox.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelToolbox.Location = new System.Drawing.Point(0, 321);
            this.panelToolbox.Name = "panelToolbox";
            this.panelToolbox.Size = new System.Drawing.Size(186, 40);
            this.panelToolbox.TabIndex = 0;
            this.panelToolbox.Padding = new System.Windows.Forms.Padding(5);
            // 
            // buttonUpdate
            // 
            this.buttonUpdate.Location = new System.Drawing.Point(200, 10);
            this.buttonUpdate.Name = "buttonUpdate";
            this.buttonUpdate.Size = new System.Drawing.Size(75, 25);
            this.buttonUpdate.TabIndex = 0;
            this.buttonUpdate.Text = "Continue";
            this.buttonUpdate.UseVisualStyleBackColor = true;
            this.buttonUpdate.Click += new System.EventHandler(this.ButtonUpdate_Click);
            this.buttonUpdate.Dock = System.Windows.Forms.DockStyle.Right;
            this.buttonUpdate.Margin = new System.Windows.Forms.Padding(0, 0, 10, 0);
            // 
            // buttonBack
            // 
            this.buttonBack.Location = new System.Drawing.Point(103, 8);
            this.buttonBack.Name = "buttonBack";
            this.buttonBack.Size = new System.Drawing.Size(71, 24);
            this.buttonBack.TabIndex = 0;
            this.buttonBack.Text = "Back";
            this.buttonBack.UseVisualStyleBackColor = true;
            this.buttonBack.Dock = DockStyle.Left;
            this.buttonBack.Click += ButtonBack_Click;
            // 
            // FormConfigure
            // 
            this.ClientSize = new System.Drawing.Size(484, 361);
            this.Name = "FormConfigure";
            this.Text = "PrinoDor Installer - Configure";
            this.Controls.SetChildIndex(this.mainPanel, 0);

            this.mainPanel.ResumeLayout(false);
            this.panelContent.ResumeLayout(false);
            this.panelToolbox.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private void ButtonBack_Click(object sender, EventArgs e)
        {
            this.Back();
        }

        public override void AttachEventToBack(System.Action act)
        {
            base.AttachEventToBack(act);
            this.buttonBack.Visible = act != null;
        }

        public override void SetBack(bool value)
        {
            this.buttonBack.Visible = value;
        }

        private void ButtonUpdate_Click(object sender, EventArgs e)
        {
            try
            {
                // Tabs are updated in order. If one throws, the tabs before it keep the flags they
                // wrote, Close is skipped and the user stays on the page.
                foreach (TabPage tabPage in this.tabControlFiles.TabPages)
                {
                    // Each tab built in LoadData holds exactly one control, the options control
                    // added there.
                    var control = tabPage.Controls[0] as ControlConfigureOptions;
                    if (control != null)
                    {
                        control.UpdateData();
                    }
                }
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void EnableDisable(bool value)
        {
            buttonBack.Enabled = value;
            this.buttonUpdate.Enabled = value;
        }

        public void LoadData(Lib.Installer installer, IList<Product> products) {
            // Continue is re-enabled only through a tab's SomethingChanged and reflects that one
            // tab's IsLoaded. With two tabs, loading one enables Continue while the other still
            // throws in UpdateData.
            this.buttonUpdate.Enabled = false;
            foreach (var product in products)
            {
                foreach (var version in product.Versions)
                {
                    foreach (var subVersion in version.SubVersions)
                    {
                        foreach (var file in subVersion.Files)
                        {
                            if (Lib.Installer.IsDotNetFile(file))
                            {
                                continue;
                            }

                            // Tab title example: Title null, Name "core", version "2.1",
                            // subversion "3" gives "core/2.1/3".
                            if (file.Flags.ContainsKey("MustInstall") && Convert.ToBoolean(file.Flags["MustInstall"])) {
                                var tabPage = new TabPage((product.Title ?? product.Name) + "/" + version.Version + "/" + subVersion.Version);
                                var control = new ControlConfigureOptions(tabPage.Text);
                                control.Init();
                                control.LoadData(installer, file);
                                control.SomethingChanged = () => {
                                    this.buttonUpdate.Enabled = control.IsLoaded;
                                };
                                // Lets a tab disable both page buttons while its modules load and
                                // enable them again afterwards.
                                control.EnableDisableChanged = (enabled) => {
                                    this.EnableDisable(enabled);
                                };
                                control.Dock = DockStyle.Fill;

                                tabPage.Controls.Add(control);
                                this.tabControlFiles.TabPages.Add(tabPage);
                            }
                        }
                    }
                }
            }
        }
    }
}
