/*
 * Per-file options panel that shows the install folder and the PHP modules from the file's ini,
 * and writes the choices into the ProductFile's Flags. LoadData binds the installer and file,
 * defaults InstallFolder, and reuses a PhpIniFile already stored in the flags. Otherwise the user
 * presses Load, which fetches the modules through the installer while status messages update a
 * label. Checking a module sets its IsEnabled directly, so the Module objects in the list hold the
 * selection. UpdateData throws until modules are loaded, then records IsConfigured and the result
 * of CreatePhpIniFile.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PrinoDor.Installer.Lib;
using static PrinoDor.Installer.Lib.Php;
using Action = System.Action;

namespace PrinoDor.Installer.UI
{
    class ControlConfigureOptions : UserControl
    {
        private TableLayoutPanel tableLayoutPanel1;
        private Button buttonChangeFolder;
        private Label labelFolder;
        private GroupBox groupBoxModules;
        private Panel panelModulesOpen;
        private Button buttonModulesOpen;
        private Panel panelModules;
        private CheckedListBox listBoxModules;
        private Label labelStatus;
        private GroupBox groupBoxInstallFolder;
        private ProductFile productFile;
        private TableLayoutPanel tableLayoutPanel2;
        private FlowLayoutPanel flowLayoutPanel1;
        private Button buttonSelectAll;
        private Button buttonDeselectAll;
        private Lib.Installer installer;
        private Label labelError;
        private IniFile phpIniFile;

        /// <summary>
        /// With this constructor ProductFullName stays null, so UpdateData's message ends without a
        /// name.
        /// </summary>
        public ControlConfigureOptions()
        {
            InitializeComponent();
        }

        public string ProductFullName { get; private set; }

        public ControlConfigureOptions(string productVersionName)
        {
            this.ProductFullName = productVersionName;
            this.InitializeComponent();
        }

        /// <summary>
        /// SomethingChanged is raised after modules are shown. EnableDisableChanged receives false
        /// when loading starts and true when it ends.
        /// </summary>
        public Action SomethingChanged { get; set; }
        public Action<bool> EnableDisableChanged { get; set; }

        private void InitializeComponent()
        {
            this.groupBoxInstallFolder = new System.Windows.Forms.GroupBox();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.buttonChangeFolder = new System.Windows.Forms.Button();
            this.labelFolder = new System.Windows.Forms.Label();
            this.groupBoxModules = new System.Windows.Forms.GroupBox();
            this.panelModules = new System.Windows.Forms.Panel();
            this.listBoxModules = new System.Windows.Forms.CheckedListBox();
            this.panelModulesOpen = new System.Windows.Forms.Panel();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.labelStatus = new System.Windows.Forms.Label();
            this.buttonModulesOpen = new System.Windows.Forms.Button();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.buttonSelectAll = new System.Windows.Forms.Button();
            this.buttonDeselectAll = new System.Windows.Forms.Button();
            this.labelError = new System.Windows.Forms.Label();
            this.groupBoxInstallFolder.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.groupBoxModules.SuspendLayout();
            this.panelModules.SuspendLayout();
            this.panelModulesOpen.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxInstallFolder
            // 
            this.groupBoxInstallFolder.Controls.Add(this.tableLayoutPanel1);
            this.groupBoxInstallFolder.Dock = System.Windows.Forms.DockStyle.Top;
            this.groupBoxInstallFolder.Location = new System.Drawing.Point(0, 0);
            this.groupBoxInstallFolder.Name = "groupBoxInstallFolder";
            this.groupBoxInstallFolder.Size = new System.Drawing.Size(352, 53);
            this.groupBoxInstallFolder.TabIndex = 2;
            this.groupBoxInstallFolder.TabStop = false;
            this.groupBoxInstallFolder.Text = "Install Folder";
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 79.54546F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 20.45455F));
            this.tableLayoutPanel1.Controls.Add(this.buttonChangeFolder, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.labelFolder, 0, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(3, 16);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(346, 32);
            this.tableLayoutPanel1.TabIndex = 2;
            // 
            // buttonChangeFolder
            // 
            this.buttonChangeFolder.Location = new System.Drawing.Point(278, 3);
            this.buttonChangeFolder.Name = "buttonChangeFolder";
            this.buttonChangeFolder.Size = new System.Drawing.Size(65, 24);
            this.buttonChangeFolder.TabIndex = 1;
            this.buttonChangeFolder.Text = "Change";
            this.buttonChangeFolder.UseVisualStyleBackColor = true;
            this.buttonChangeFolder.Click += new System.EventHandler(this.ButtonChangeFolder_Click);
            // 
            // labelFolder
            // 
            this.labelFolder.AutoSize = true;
            this.labelFolder.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelFolder.Location = new System.Drawing.Point(3, 0);
            this.labelFolder.Name = "labelFolder";
            this.labelFolder.Size = new System.Drawing.Size(269, 32);
            this.labelFolder.TabIndex = 2;
            this.labelFolder.Text = @"C:\Program Files";
            this.labelFolder.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // groupBoxModules
            // 
            this.groupBoxModules.Controls.Add(this.panelModules);
            this.groupBoxModules.Controls.Add(this.panelModulesOpen);
            this.groupBoxModules.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBoxModules.Location = new System.Drawing.Point(0, 53);
            this.groupBoxModules.Name = "groupBoxModules";
            this.groupBoxModules.Size = new System.Drawing.Size(352, 385);
            this.groupBoxModules.TabIndex = 3;
            this.groupBoxModules.TabStop = false;
            this.groupBoxModules.Text = "Modules";
            // 
            // panelModules
            // 
            this.panelModules.Controls.Add(this.listBoxModules);
            this.panelModules.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelModules.Location = new System.Drawing.Point(3, 109);
            this.panelModules.Name = "panelModules";
            this.panelModules.Size = new System.Drawing.Size(346, 273);
            this.panelModules.TabIndex = 1;
            // 
            // listBoxModules
            // 
            this.listBoxModules.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listBoxModules.FormattingEnabled = true;
            this.listBoxModules.Location = new System.Drawing.Point(0, 0);
            this.listBoxModules.Name = "listBoxModules";
            this.listBoxModules.Size = new System.Drawing.Size(346, 273);
            this.listBoxModules.TabIndex = 0;
            this.listBoxModules.ItemCheck += new ItemCheckEventHandler(ListBoxModules_ItemCheck);
            // 
            // panelModulesOpen
            // 
            this.panelModulesOpen.Controls.Add(this.tableLayoutPanel2);
            this.panelModulesOpen.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelModulesOpen.Location = new System.Drawing.Point(3, 16);
            this.panelModulesOpen.Name = "panelModulesOpen";
            this.panelModulesOpen.Size = new System.Drawing.Size(346, 93);
            this.panelModulesOpen.TabIndex = 0;
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 2;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 80.13513F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 19.86487F));
            this.tableLayoutPanel2.Controls.Add(this.labelStatus, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this.buttonModulesOpen, 1, 0);
            this.tableLayoutPanel2.Controls.Add(this.flowLayoutPanel1, 0, 2);
            this.tableLayoutPanel2.Controls.Add(this.labelError, 0, 1);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 3;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 40F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 40F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(346, 93);
            this.tableLayoutPanel2.TabIndex = 2;
            // 
            // labelStatus
            // 
            this.labelStatus.AutoSize = true;
            this.labelStatus.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelStatus.Location = new System.Drawing.Point(3, 0);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(235, 37);
            this.labelStatus.TabIndex = 1;
            this.labelStatus.Text = "Status";
            this.labelStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // buttonModulesOpen
            // 
            this.buttonModulesOpen.Location = new System.Drawing.Point(244, 3);
            this.buttonModulesOpen.Name = "buttonModulesOpen";
            this.buttonModulesOpen.Size = new System.Drawing.Size(61, 23);
            this.buttonModulesOpen.TabIndex = 0;
            this.buttonModulesOpen.Text = "Load";
            this.buttonModulesOpen.UseVisualStyleBackColor = true;
            this.buttonModulesOpen.Click += new System.EventHandler(this.ButtonModulesOpen_Click);
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Controls.Add(this.buttonSelectAll);
            this.flowLayoutPanel1.Controls.Add(this.buttonDeselectAll);
            this.flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(3, 58);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(235, 32);
            this.flowLayoutPanel1.TabIndex = 2;
            // 
            // buttonSelectAll
            // 
            this.buttonSelectAll.Location = new System.Drawing.Point(3, 3);
            this.buttonSelectAll.Name = "buttonSelectAll";
            this.buttonSelectAll.Size = new System.Drawing.Size(75, 24);
            this.buttonSelectAll.TabIndex = 0;
            this.buttonSelectAll.Text = "Select All";
            this.buttonSelectAll.UseVisualStyleBackColor = true;
            this.buttonSelectAll.Click += new System.EventHandler(this.buttonSelectAll_Click);
            // 
            // buttonDeselectAll
            // 
            this.buttonDeselectAll.Location = new System.Drawing.Point(84, 3);
            this.buttonDeselectAll.Name = "buttonDeselectAll";
            this.buttonDeselectAll.Size = new System.Drawing.Size(75, 24);
            this.buttonDeselectAll.TabIndex = 1;
            this.buttonDeselectAll.Text = "Deselect All";
            this.buttonDeselectAll.UseVisualStyleBackColor = true;
            this.buttonDeselectAll.Click += new System.EventHandler(this.buttonDeselectAll_Click);
            // 
            // labelError
            // 
            this.labelError.AutoSize = true;
            this.tableLayoutPanel2.SetColumnSpan(this.labelError, 2);
            this.labelError.Dock = System.Windows.Forms.DockStyle.Right;
            this.labelError.ForeColor = System.Drawing.Color.Firebrick;
            this.labelError.Location = new System.Drawing.Point(239, 37);
            this.labelError.Name = "labelError";
            this.labelError.Size = new System.Drawing.Size(104, 18);
            this.labelError.TabIndex = 3;
            this.labelError.Text = @"Please load modules";
            this.labelError.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ControlConfigureOptions
            // 
            this.Controls.Add(this.groupBoxModules);
            this.Controls.Add(this.groupBoxInstallFolder);
            this.Name = "ControlConfigureOptions";
            this.Size = new System.Drawing.Size(352, 438);
            this.groupBoxInstallFolder.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.groupBoxModules.ResumeLayout(false);
            this.panelModules.ResumeLayout(false);
            this.panelModulesOpen.ResumeLayout(false);
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel2.PerformLayout();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private void ListBoxModules_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            // ItemCheck fires before the check state changes, so NewValue, not the item's current
            // state, gives the new selection.
            if (e.Index >= 0 && e.Index < listBoxModules.Items.Count &&
                listBoxModules.Items[e.Index] is Module m)
            {
                m.IsEnabled = e.NewValue == CheckState.Checked;
            }
        }

        private void ButtonChangeFolder_Click(object sender, EventArgs e)
        {
            using (var folderBrowserDialog = new FolderBrowserDialog())
            {
                folderBrowserDialog.RootFolder = Environment.SpecialFolder.MyComputer;
                folderBrowserDialog.SelectedPath = this.labelFolder.Text;
                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    this.labelFolder.Text = folderBrowserDialog.SelectedPath;
                    // The folder goes into the flags only once a file is bound by LoadData; before
                    // that only the label changes.
                    if (this.productFile != null && this.productFile.Flags != null)
                    {
                        this.productFile.Flags["InstallFolder"] = folderBrowserDialog.SelectedPath;
                    }
                }
            }
        }

        public bool IsLoaded { get; private set; }

        private void LoadPhpIniFile(IniFile phpIniFile)
        {
            // Clearing first lets a reload replace the list. SetItemChecked below raises
            // ItemCheck, which writes IsEnabled true again on a module that is already enabled.
            this.listBoxModules.Items.Clear();
            listBoxModules.DisplayMember = "Name";
            foreach (var module in phpIniFile.Modules.OrderBy(p => p.Name))
            {
                listBoxModules.Items.Add(module);
                if (module.IsEnabled)
                {
                    listBoxModules.SetItemChecked(listBoxModules.Items.Count - 1, true);
                }
            }
            this.panelModules.Visible = true;

            if (listBoxModules.Items.Count > 0)
            {
                this.buttonSelectAll.Enabled = true;
                this.buttonDeselectAll.Enabled = true;
            }
            else
            {
                this.buttonSelectAll.Enabled = false;
                this.buttonDeselectAll.Enabled = false;
            }

            this.phpIniFile = phpIniFile;
            // Storing the ini in the flags lets a later LoadData on the same file show the modules
            // without loading again. This requires LoadData to have set productFile.
            this.productFile.Flags["PhpIniFile"] = phpIniFile;
            this.IsLoaded = true;
            this.labelError.Visible = false;

            this.SomethingChanged?.Invoke();
        }

        private void EnableDisable(bool value)
        {
            this.buttonModulesOpen.Enabled = value;
            this.buttonChangeFolder.Enabled = value;
        }

        private void ButtonModulesOpen_Click(object sender, EventArgs e)
        {
            try
            {
                this.labelError.Visible = false;
                this.EnableDisable(false);
                this.EnableDisableChanged?.Invoke(false);

                // Status messages go through Invoke, so the label is updated on the control's
                // thread whichever thread reports them.
                this.phpIniFile = Utils.Run(() =>
                {
                    return installer.GetPhpModules(this.productFile, (message) =>
                    {
                        this.Invoke(new System.Action(() =>
                        {
                            this.labelStatus.Text = message;
                            this.labelStatus.Refresh();
                        }));
                    });
                }, System.Windows.Forms.Application.DoEvents, 10);

                this.LoadPhpIniFile(this.phpIniFile);
            }
            catch (Exception)
            {
                // The error label appears only if nothing was ever loaded, so a failed reload
                // keeps the earlier list. The exception is rethrown after finally re-enables the
                // buttons.
                if (!IsLoaded)
                {
                    this.labelError.Visible = true;
                }

                throw;
            }
            finally
            {
                this.EnableDisable(true);
                this.EnableDisableChanged?.Invoke(true);
            }
        }

        /// <summary>
        /// Hides the module list and disables the select buttons until modules are loaded.
        /// ControlConfigure calls this before LoadData, so a stored ini shown by LoadData makes the
        /// list visible again.
        /// </summary>
        public void Init()
        {
            this.panelModules.Visible = false;
            this.panelModulesOpen.Visible = true;
            this.buttonSelectAll.Enabled = false;
            this.buttonDeselectAll.Enabled = false;
        }

        internal void LoadData(Lib.Installer installer, ProductFile file)
        {
            this.productFile = file;
            this.installer = installer;
            // A null InstallFolder is replaced by the default path, which then also fills the
            // label.
            if (file.Flags["InstallFolder"] == null)
            {
                file.Flags["InstallFolder"] = @"C:\Program Files";
            }

            this.labelFolder.Text = file.Flags["InstallFolder"].ToString();

            var phpIniFile = this.productFile.Flags["PhpIniFile"] as IniFile;
            if (phpIniFile != null)
            {
                this.LoadPhpIniFile(phpIniFile);
            }
        }

        private void buttonSelectAll_Click(object sender, EventArgs e)
        {
            // The items are copied with ToList before checking them. Each SetItemChecked raises
            // ItemCheck, which sets the module's IsEnabled.
            listBoxModules.Items.Cast<Module>().ToList().ForEach(module =>
            {
                int index = listBoxModules.Items.IndexOf(module);
                if (index >= 0)
                {
                    listBoxModules.SetItemChecked(index, true);
                }
            });
        }

        private void buttonDeselectAll_Click(object sender, EventArgs e)
        {
            // Same pass as Select All, clearing every check and so every module's IsEnabled.
            listBoxModules.Items.Cast<Module>().ToList().ForEach(module =>
            {
                int index = listBoxModules.Items.IndexOf(module);
                if (index >= 0)
                {
                    listBoxModules.SetItemChecked(index, false);
                }
            });
        }

        /// <summary>
        /// Throws until modules are loaded, and ControlConfigure shows the message. With no ini
        /// content, no flags are written and no error is raised.
        /// </summary>
        public void UpdateData()
        {
            if (!this.IsLoaded)
            {
                throw new ApplicationException("Please select the PHP modules for " + this.ProductFullName);
            }

            if (this.phpIniFile != null && this.phpIniFile.Content != null)
            {
                this.productFile.Flags["IsConfigured"] = true;
                // Every module is passed, checked or not, and each one's IsEnabled carries the
                // user's choice into CreatePhpIniFile.
                this.productFile.Flags["PhpIniFileUpdated"] =
                    installer.CreatePhpIniFile(this.phpIniFile.Content,
                        listBoxModules.Items.Cast<Module>().ToList());
            }
        }
    }
}
