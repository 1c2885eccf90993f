using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrinoDor.Installer.Lib;

namespace PrinoDor.Installer.UI
{
    public class FormInstaller : FormBase, IScreen
    {

        private Panel panelContent;

        private Panel panelToolbox;
        private Button buttonBack;
        public InstallationOptions InstallOptions { get; private set; } = new ()
        {
            InstallationOption = InstallationType.AlongSide
        };

        public ISession Session { get; private set; }
        public ControlBase CurrentControl { get; private set; }
        public IList<Product> CurrentProducts { get; private set; }
        public IList<InstalledUnknownProduct> CurrentInstalledUnknownProducts { get; private set; }
        public Installer CurrentInstaller { get; private set; }

        public Stack<ScreenType> PreviousScreens = new();
        public bool SaveToken { get; set; } = false;
        public bool IsUninstallView { get; set; } = false;

        public FormInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A null products list or unknown-products list becomes an empty list, so later code never
        /// checks these for null. A null installer becomes a new one bound to the same session.
        /// </summary>
        public FormInstaller(ISession session, IList<Product> products = null, IList<InstalledUnknownProduct> installedUnknownProducts = null, Installer installer = null, bool uninstallView = false)
        {


            Session = session;
            CurrentInstaller = installer ?? new Installer(Session);

            Load += FormInstaller_Load;

            CurrentProducts = products ?? new List<Product>();
            CurrentInstalledUnknownProducts = installedUnknownProducts ?? new List<InstalledUnknownProduct>();
            FormClosing += new FormClosingEventHandler(FormInstaller_FormClosing);
            IsUninstallView = uninstallView;

        }

        private void FormInstaller_FormClosing(object sender, FormClosingEventArgs e)
        {

        }

        private void FormInstaller_Load(object sender, EventArgs args)
        {

            // The uninstall view opens straight on the uninstall options. Otherwise the wizard
            // starts by looking for a saved token.
            if (!IsUninstallView)
            {
                ShowUsePreviousOrKeyType();
                return;
            }   

            ShowUninstallAll();
        }


        public override void InitializeComponent()
        {
            base.InitializeComponent();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(FormInstaller));
            this.panelToolbox = new System.Windows.Forms.Panel();
            this.panelContent = new System.Windows.Forms.Panel();
            this.buttonBack = new System.Windows.Forms.Button();
            this.mainPanel.SuspendLayout();
            this.panelToolbox.SuspendLayout();
            this.SuspendLayout();

            //  mainPanel
            this.mainPanel.Controls.Add(this.panelContent);
            this.mainPanel.Controls.Add(this.panelToolbox);
            this.mainPanel.Location = new System.Drawing.Point(298, 0);
            this.mainPanel.Size = new System.Drawing.Size(186, 361);

            // 
            // panelToolbox
            // 
            this.panelToolbox.Controls.Add(buttonBack);
            this.panelToolbox.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.panelToolbox.Name = "panelToolbox";
            this.panelToolbox.Size = new Size(186, 40);
            this.panelToolbox.Location = new System.Drawing.Point(0, mainPanel.Height - this.panelToolbox.Height);
            this.panelToolbox.Padding = new Padding(5);
            this.panelToolbox.TabIndex = 0;
            this.panelToolbox.BringToFront();
            this.panelToolbox.Visible = false;
            // 
            // panelContent
            // 
            this.panelContent.Dock = DockStyle.Fill;
            this.panelContent.Location = new Point(0, 0);
            this.panelContent.Name = "panelContent";
            this.panelContent.Size = new Size(186, 315);
            this.panelContent.TabIndex = 1;
            // 
            // buttonBack
            // 
            this.buttonBack.Location = new Point(103, 8);
            this.buttonBack.Name = "buttonBack";
            this.buttonBack.Size = new Size(71, 24);
            this.buttonBack.TabIndex = 0;
            this.buttonBack.Text = "Back";
            this.buttonBack.UseVisualStyleBackColor = true;
            this.buttonBack.Dock = DockStyle.Left;
            // 
            // FormInstaller
            // 
            this.ClientSize = new System.Drawing.Size(484, 361);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormInstaller";
            this.Controls.SetChildIndex(this.mainPanel, 0);
            this.mainPanel.ResumeLayout(false);
            this.panelToolbox.ResumeLayout(false);
            this.Padding = new Padding(10);
            this.ResumeLayout(false);

        }

        public bool IsUser => false;

        public virtual void Show(ScreenType screenType, bool isUser)
        {
            switch (screenType)
            {
                case ScreenType.Error:

                    this.panelContent.Controls.Clear();
                    var controlError = new ControlError();
                    controlError.Dock = DockStyle.Fill;

                    controlError.OnClosed += (s, e) =>
                    {
                    };
                    controlError.AttachEventToBack(null);


                    this.panelContent.Controls.Add(controlError);
                    break;
                case ScreenType.Info:
                    this.panelContent.Controls.Clear();
                    var controlInfo = new ControlInfo();
                    controlInfo.Dock = DockStyle.Fill;

                    controlInfo.OnClosed += (s, e) =>
                    {
                    };
                    controlInfo.AttachEventToBack(null);


                    this.panelContent.Controls.Add(controlInfo);
                    break;
                case ScreenType.UsePrevious:

                    this.panelContent.Controls.Clear();
                    var controlUsePrevious = new ControlUsePrevious();
                    controlUsePrevious.Dock = DockStyle.Fill;

                    controlUsePrevious.OnClosed += (s, e) =>
                    {
                        ActionUsePrevious(controlUsePrevious);
                    };
                    controlUsePrevious.AttachEventToBack(null);
                    this.panelContent.Controls.Add(controlUsePrevious);
                    Text = "PrinoDor Installer - Selection";

                    break;
                case ScreenType.KeyType:

                    this.panelContent.Controls.Clear();
                    var controlKeyType = new ControlKeyType();
                    controlKeyType.Dock = DockStyle.Fill;

                    controlKeyType.OnClosed += (s, e) =>
                    {
                        ActionCheckKeyType(controlKeyType);
                    };
                    controlKeyType.AttachEventToBack(null);
                    this.panelContent.Controls.Add(controlKeyType);
                    Text = "PrinoDor Installer - Selection";

                    break;
                case ScreenType.Token:

                    this.panelContent.Controls.Clear();
                    var control = new ControlToken();
                    control.Dock = DockStyle.Fill;

                    control.OnClosed += (s, e) =>
                    {
                        if (ActionCheckToken(control, isUser))
                        {
                            ActionGetProducts(null);
                        }
                    };
                    control.AttachEventToBack(null);
                    this.panelContent.Controls.Add(control);
                    Text = "PrinoDor Installer - Token Entry";

                    break;
                case ScreenType.LicenseKey:

                    this.panelContent.Controls.Clear();
                    var registerControl = new ControlRegister();
                    registerControl.Dock = DockStyle.Fill;
                    registerControl.OnClosed += (s, e) =>
                    {

                        if (ActionCheckLicenceKey(registerControl, isUser))
                        {
                            ActionGetProducts(null);
                        }
                    };
                    registerControl.AttachEventToBack(null);
                    this.panelContent.Controls.Add(registerControl);
                    Text = "PrinoDor Installer - License Key Entry";
                    break;

                case ScreenType.Products:
                    this.panelContent.Controls.Clear();
                    var controlProducts = new ControlProducts(CurrentInstaller);
                    controlProducts.Dock = DockStyle.Fill;
                    controlProducts.LoadData(CurrentProducts, CurrentInstalledUnknownProducts);
                    controlProducts.OnClosed += (s, e) =>
                    {
                        if (CheckIfSomethingChanged())
                        {
                            if (CheckIfNeedsToShowInstallOptions())
                            {
                                ActionInstallOptions();
                            }
                            else if (CheckIfNeedsToShowConfigure())
                            {
                                ActionConfigure();
                            }
                            else
                            {
                                ActionInstall();
                            }
                            return;
                        }

                        // Reached only when nothing needs installing or uninstalling; the user
                        // stays on the products screen.
                        MessageBox.Show("Please select at least one product to configure.", "Error",  MessageBoxButtons.OK, MessageBoxIcon.Error);
                    };
                    controlProducts.AttachEventToBack(null);
                    this.panelContent.Controls.Add(controlProducts);
                    Text = "PrinoDor Installer - Products Selection";
                    break;
                case ScreenType.InstallOptions:

                    this.panelContent.Controls.Clear();
                    var controlInstallOptions = new ControlInstallOptions();
                    controlInstallOptions.Dock = DockStyle.Fill;

                    controlInstallOptions.OnClosed += (s, e) =>
                    {
                        InstallOptions.InstallationOption = controlInstallOptions.InstallationType;
                        InstallOptions.EnvOptions = controlInstallOptions.EnvOptions;

                        if (CheckIfNeedsToShowConfigure())
                        {
                            ActionConfigure();
                            return;
                        }

                        ActionInstall();
                    };
                    controlInstallOptions.AttachEventToBack(null);
                    this.panelContent.Controls.Add(controlInstallOptions);
                    Text = "PrinoDor Installer - Configuration";
                    break;
                case ScreenType.Configure:
                    this.panelContent.Controls.Clear();
                    var configureControl = new ControlConfigure();
                    configureControl.Dock = DockStyle.Fill;
                    configureControl.LoadData(CurrentInstaller, CurrentProducts);
                    configureControl.OnClosed += (s, e) =>
                    {
                        ActionInstall();
                    };
                    configureControl.AttachEventToBack(null);
                    this.panelContent.Controls.Add(configureControl);
                    Text = "PrinoDor Installer - Configuration";
                    break;
                case ScreenType.Progress:
                    this.panelContent.Controls.Clear();
                    var progressControl = new ControlProgress();
                    progressControl.Dock = DockStyle.Fill;
                    progressControl.AttachEventToBack(null);
                    this.panelContent.Controls.Add(progressControl);
                    Text = "PrinoDor Installer - Progress";
                    break;
                case ScreenType.UninstallOptions:

                    this.panelContent.Controls.Clear();
                    var controlUninstallOptions = new ControlUninstallOptions();
                    controlUninstallOptions.Dock = DockStyle.Fill;

                    controlUninstallOptions.OnClosed += (s, e) =>
                    {
                        ActionUninstall(controlUninstallOptions);
                    };
                    controlUninstallOptions.AttachEventToBack(null);

                    this.panelContent.Controls.Add(controlUninstallOptions);


                    Text = "PrinoDor Installer - Selection";

                    break;
            }


            // Info and Progress are never pushed, so Back skips over transient screens. If they
            // were pushed, Back from the screen that follows a "Loading" message would land on
            // that message instead of on the last real step.
            switch (screenType)
            {
                case ScreenType.Info:
                    break;
                case ScreenType.Progress:
                    break;
                default:

                    PreviousScreens.Push(screenType);
                    break;
            }
            

            // CurrentControl is only ever the control just added, because every case clears
            // panelContent before adding exactly one control. If a screen type has no case, it
            // stays null and the callers that cast it would fail.
            CurrentControl = panelContent.Controls.Count > 0 ? panelContent.Controls[0] as ControlBase : null;

            // Pumps pending messages so the new screen paints before the caller goes on to
            // blocking work such as registration or a product download.
            Application.DoEvents();

        }

        public bool HasPreviousScreen()
        {
            // Two entries are needed to go back: the current screen plus at least one earlier
            // screen. A stack holding only the current screen leaves Back without an action.
            if (PreviousScreens.Count >= 2)
            {
                return true;
            }

            return false;
        }

        public ScreenType GetPreviousScreen()
        {
            // The top entry is always the screen now showing, because Show pushes every screen
            // except Info and Progress. It is discarded first, then the one below it is popped and
            // returned; Show pushes that one again when it is redisplayed. With stacks [KeyType,
            // Token], Back pops Token, returns KeyType, and Show rebuilds [KeyType].
            PreviousScreens.Pop();


            if (PreviousScreens.Count > 0)
            {
                return PreviousScreens.Pop();
            }

            // Returned when only the current screen was on the stack. Show then displays the error
            // screen, and that screen is pushed like any other.
            return ScreenType.Error;
        }

        /// <summary>
        /// Call this after every Show. Show replaces CurrentControl and attaches a null back
        /// action, so without this call the Back button on the new screen has no handler.
        /// </summary>
        private void AttachEventToBack()
        {

            if (!HasPreviousScreen())
            {
                CurrentControl.AttachEventToBack(null);
                return;
            }

            // After going back, the handler is attached again to the control that is now showing,
            // so each screen on the stack can be reached one at a time.
            CurrentControl.AttachEventToBack(() =>
            {
                Show(GetPreviousScreen(), IsUser);
                AttachEventToBack();
            });

        }

        public void ShowError(Exception ex)
        {
            if (ex == null)
            {
                return;
            }

            Show(ScreenType.Error, IsUser);
            ((CurrentControl as ControlError)).Show(Utils.ExpandToMessage(ex));
            AttachEventToBack();
        }

        public void ShowInfo(string message)
        {

            Show(ScreenType.Info, IsUser);
            ((CurrentControl as ControlInfo)).ShowInfo(message);

        }

        public bool ActionCheckKeyType(ControlKeyType control)
        {
            try
            {
                Session.SetKeyType(control.KeyType);
                if (control.KeyType == KeyType.LicenseKey)
                {
                    Show(ScreenType.LicenseKey, IsUser);
                    AttachEventToBack();
                    return true;
                }

                Show(ScreenType.Token, IsUser);

                AttachEventToBack();
                return true;
            }
            catch (Exception ex)
            {
                Session.Log("Error checking key type: " + Utils.ExpandToString(ex)!);
                ShowError(ex);
                return false;
            }

        }

        private void ShowUsePreviousOrKeyType()
        {
            // The Info screen and the delay make sure the message is visible before the registry
            // read. The delay blocks the UI thread for one second.
            ShowInfo("Searching previous keys");

            Application.DoEvents();
            Task.Delay(1000).Wait();

            // A saved token is offered for reuse only when the registry value is not empty.
            // GetToken returns an empty string when the key is missing.
            if (string.IsNullOrEmpty(GetToken(IsUser)))
            {
                Show(ScreenType.KeyType, IsUser);
                AttachEventToBack();
                return;
            }

            Show(ScreenType.UsePrevious, IsUser);
            AttachEventToBack();

        }


        /// <summary>
        /// Best effort throughout: each failure is logged and never thrown. A missing or empty
        /// stored token means there is nothing to release. The registry values are cleared even
        /// when the server call fails, so the old token is not offered again.
        /// </summary>
        private void ReleaseStoredRegistration(HttpClient client = null)
        {
            string token;
            try
            {
                token = Utils.GetRegistryValue("SOFTWARE\\PrinoDor\\Installer", "Token", IsUser);
            }
            catch (Exception ex)
            {
                Session.Log("Could not read the stored token: " + Utils.ExpandToMessage(ex)!);
                return;
            }

            if (string.IsNullOrEmpty(token))
            {
                return;
            }

            try
            {
                // Utils.Run is called with Application.DoEvents and 10 here and in the other
                // network and install calls; this keeps the window responsive while the request
                // runs.
                Utils.Run(() =>
                {
                    Net.Unregister("https://licensing.example/api/els/server/unregister", token, client);
                    return true;
                }, Application.DoEvents, 10);
                Session.Log("Released the previous server registration with CLN");
            }
            catch (Exception ex)
            {
                Session.Log("Could not release the previous registration, continuing: " + Utils.ExpandToMessage(ex)!);
            }

            try
            {
                // Both values are overwritten with an empty string rather than deleted, so
                // GetToken sees an empty string instead of null and ShowUsePreviousOrKeyType goes
                // to key entry.
                Utils.AddRegistryValue("SOFTWARE\\PrinoDor\\Installer", "Token", string.Empty, IsUser);
                Utils.AddRegistryValue("SOFTWARE\\PrinoDor\\Installer", "PhpToken", string.Empty, IsUser);
            }
            catch (Exception ex)
            {
                Session.Log("Could not clear the stored token: " + Utils.ExpandToMessage(ex)!);
            }
        }

        public bool ActionUsePrevious(ControlUsePrevious control)
        {
            try
            {
                if (control.UsePrevious)
                {
                    ShowProducts();
                    return true;
                }


                ShowInfo("Releasing the previous registration");
                ReleaseStoredRegistration();

                Show(ScreenType.KeyType, IsUser);

                AttachEventToBack();
                return true;
            }
            catch (Exception ex)
            {
                Session.Log("Error checking key type: " + Utils.ExpandToString(ex)!);
                ShowError(ex);
                return false;
            }

        }

        public bool ActionCheckToken(ControlToken control, bool isUser)
        {
            try
            {
                Session.SetToken(control.Token);
                SaveToken = control.SaveToken;
                return true;
            }
            catch (Exception ex)
            {
                Session.Log("Error checking token: " + Utils.ExpandToString(ex)!);
                ShowError(ex);
                return false;
            }

        }

        public string GetToken(bool isUser)
        {
            var regpath = "SOFTWARE\\PrinoDor\\Installer";
            //try default path
            Session.SetRegistryTokenPath( regpath);


            var regKey = Session.GetRegistryTokenPath();
            Session.Log("Checking registry key: " + regKey);

            var token = Utils.GetRegistryValue(regKey, "Token", isUser);

            if (token == null)
            {
                Session.Log("Registry key not found: " + regKey);
                return string.Empty;
            }

            // A token found in the registry is loaded into the session here, before the user has
            // chosen whether to reuse it. ActionUsePrevious relies on that when it goes straight
            // to the products.
            Session.SetToken(token);

            return token;
        }

        public bool ActionCheckLicenceKey(ControlRegister register, bool isUser, HttpClient client = null, bool showUI = true)
        {
            try
            {
                var licence = register.LicenseKey;


                ShowInfo("Registering");

                var result = Utils.Run(() => Net.Register("https://licensing.example/api/els/server/register", licence, client), Application.DoEvents, 10);


                Session.SetToken(result.Token);
                SaveToken = register.SaveToken;

                // Both registry names receive the same token value. GetProducts writes them again
                // later when SaveToken stays set.
                if (SaveToken)
                {
                    Utils.AddRegistryValue("SOFTWARE\\PrinoDor\\Installer", "Token", result.Token, isUser);
                    Utils.AddRegistryValue("SOFTWARE\\PrinoDor\\Installer", "PhpToken", result.Token, isUser);
                }

                if (showUI)
                {
                    MessageBox.Show("License registered successfully!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                return true;
            }
            catch (Exception ex)
            {
                Session.Log("Error checking token: " + Utils.ExpandToString(ex)!);
                ShowError(ex);
                return false;
            }

        }

        private bool ShowProducts(HttpClient client = null)
        {
            var products = GetProducts(client);
            if (products == null)
            {
                return false;
            }
            CurrentProducts = products;
            CurrentInstalledUnknownProducts = GetInstalledUnknownProducts();



            Show(ScreenType.Products, IsUser);

            AttachEventToBack();

            return true;
        }

        public bool ActionGetProducts(HttpClient client = null)
        {
            try
            {

                return ShowProducts(client);
            }
            catch (Exception ex)
            {
                Session.Log("Error install: " + Utils.ExpandToString(ex)!);
                ShowError(ex);
                return false;

            }
        }

        public IList<Product> GetProducts(HttpClient client = null)
        {
            
            var token = Session.GetToken();
            if (string.IsNullOrEmpty(token))
            {
                throw new ArgumentException("Token is not set. Please enter your token or register a license key.");
            }


            ShowInfo("Loading Products");

            var installer = new Installer(Session);
            var product = Utils.Run(() => installer.GetPhpProducts(client), Application.DoEvents, 10);

            // A token typed on the Token screen is persisted only after the product request has
            // succeeded, so a token the server refused is never saved.
            if (SaveToken)
            {
                Utils.AddRegistryValue("SOFTWARE\\PrinoDor\\Installer", "Token", token, IsUser);
                Utils.AddRegistryValue("SOFTWARE\\PrinoDor\\Installer", "PhpToken", token, IsUser);
            }

            // GetPhpProducts yields a single product, so this list always has exactly one entry.
            var products = new List<Product> { product };

            Session.Log("Products loaded: " + products.Count.ToString());

            Session.Log("Marking installed products");

            installer.MarkInstalledProducts(products, IsUser, client);

            return products;
        }

        public IList<InstalledUnknownProduct> GetInstalledUnknownProducts()
        {
            var installedUnknownProducts = new List<InstalledUnknownProduct>();


            var installedUnknownProductsAll = Products.GetInstalledUnknownProducts(IsUser);



            // An unknown product is kept only when no file of the known products uses its folder.
            // Duplicates by folder are dropped, so two entries for the same folder give one item.
            foreach (var unknownProduct in installedUnknownProductsAll)
            {
                var isExists = false;

                CurrentInstaller.ForEachFile(CurrentProducts, file =>
                {
                    if (file.InstalledProduct?.Folder == unknownProduct.Folder)
                    {
                        isExists = true;
                    }
                });

                if (!isExists && !installedUnknownProducts.Any(y => y.Folder == unknownProduct.Folder))
                {
                    installedUnknownProducts.Add(unknownProduct);
                }
            }

            return installedUnknownProducts;

        }

        /// <summary>
        /// Each check calls MarkInstallFiles again on the current products, so the three checks all
        /// work from the selection as it stands when the products screen closes.
        /// </summary>
        public bool CheckIfSomethingChanged()
        {
            var stat = CurrentInstaller.MarkInstallFiles(CurrentProducts);

            if (stat.MustUninstallCount == 0 && stat.MustInstallCount == 0)
            {
                Session.Log("No changes detected,nothing to install or uninstall");
                return false;
            }

            return true;
        }

        public bool CheckIfNeedsToShowConfigure()
        {
            if (CurrentInstaller.MarkInstallFiles(CurrentProducts).MustInstallCount == 0)
            {
                Session.Log("No new installation needed");
                return false;
            }
            return true;
        }

        public bool CheckIfNeedsToShowInstallOptions()
        {
            var stat = CurrentInstaller.MarkInstallFiles(CurrentProducts);
            if (CurrentInstalledUnknownProducts != null && CurrentInstalledUnknownProducts.Count > 0)
            {
                Session.Log("There are unknown products installed, need to install options");
                return true;
            }

            // Options are offered when something is already installed and the number of installs
            // exceeds the number of uninstalls. For example, 2 installs and 1 uninstall give a net
            // of 1, which shows the options; 1 and 1 give 0, which skips them.
            if (stat.InstalledCount > 0 && stat.MustInstallCount - stat.MustUninstallCount > 0)
            {
                return true;
            }
            
            return false;
        }

        public bool ActionConfigure()
        {
            try
            {
                Show(ScreenType.Configure, IsUser);
                AttachEventToBack();

                return true;
            }
            catch (Exception ex)
            {
                Session.Log("Error configure: " + Utils.ExpandToString(ex)!);
                ShowError(ex);
                return false;
            }
        }

        public bool ActionInstallOptions()
        {
            try
            {
                Show(ScreenType.InstallOptions, IsUser);
                AttachEventToBack();

                return true;
            }
            catch (Exception ex)
            {
                Session.Log("Error install options: " + Utils.ExpandToString(ex)!);
                ShowError(ex);
                return false;
            }
        }


        public void UpdateProgress(string message, int step, int max)
        {
            if (CurrentControl is ControlProgress progressControl)
            {
                progressControl.UpdateProgress(message, step, max);
                Application.DoEvents();
            }
            else
            {
                Session.Log("Progress control is not available.");
            }
        }

        public bool ActionInstall()
        {

            try
            {

                Show(ScreenType.Progress, IsUser);
                AttachEventToBack();

                Utils.Run(() =>
                {
                    CurrentInstaller.Install(CurrentProducts, CurrentInstalledUnknownProducts, InstallOptions, @"C:\Program Files",
                        (message, step, max) =>
                        {
                            // Install reports progress from another thread, so each update is
                            // marshalled onto the UI thread with Invoke. The two-second sleep runs
                            // on the UI thread for every progress step.
                            Invoke(new Action(() =>
                            {
                                UpdateProgress(message, step, max);
                                Thread.Sleep(2000);
                            }));
                        }, IsUser);

                }, Application.DoEvents, 10);


                Session.Log("Saving installed products");

                // Runs only after Install has returned without throwing, so a failed install
                // leaves the saved product list unchanged.
                CurrentInstaller.SaveInstalledProducts(CurrentProducts, IsUser);

                UpdateProgress("Updating completed", 1, 1);

                MessageBox.Show("Updating completed successfully", "Update", MessageBoxButtons.OK, MessageBoxIcon.Information);

                Close();


                return true;
            }
            catch (Exception ex)
            {
                Session.Log("Error install: " + Utils.ExpandToString(ex)!);
                ShowError(ex);
                return false;

            }
        }

        private void ShowUninstallAll()
        {
            Show(ScreenType.UninstallOptions, IsUser);
            AttachEventToBack();

        }

        /// <summary>
        /// Set to true on success or on Keep, and to false on failure, so the caller can read the
        /// outcome once the form has closed.
        /// </summary>
        public bool UninstallViewResult { get; set;} = false;

        private bool ActionUninstall(ControlUninstallOptions control)
        {
            try
            {
                // Keep closes the form without changing anything, and this still counts as a
                // successful result for the caller.
                if (control.Keep)
                {
                    UninstallViewResult = true;
                    Close();
                    return true;
                }

                var products = Products.Convert(Products.GetInstalledProducts(IsUser));

                CurrentProducts = products;

                CurrentInstaller.MarkInstalledProducts(products, IsUser, null);

                // Marks every installed file for removal. Install then performs an uninstall with
                // the same options and target folder.
                CurrentInstaller.MarkInstallFiles(products, false, true);


                Show(ScreenType.Progress, IsUser);
                AttachEventToBack();

                Utils.Run(() =>
                {
                    CurrentInstaller.Install(CurrentProducts, CurrentInstalledUnknownProducts, InstallOptions, @"C:\Program Files",
                        (message, step, max) =>
                        {
                            Invoke(new Action(() =>
                            {
                                UpdateProgress(message, step, max);
                                Thread.Sleep(2000);
                            }));
                        }, IsUser);

                }, Application.DoEvents, 10);

                Session.Log("Saving installed products");

                CurrentInstaller.SaveInstalledProducts(CurrentProducts, IsUser);

                // The server registration is released only after the products are removed and the
                // list is saved. A failure before this point leaves the registration in place.
                ReleaseStoredRegistration();

                UpdateProgress("Uninstall products completed", 1, 1);

                MessageBox.Show("Uninstall products completed successfully", "Update", MessageBoxButtons.OK, MessageBoxIcon.Information);

                UninstallViewResult = true;

                Close();


                return true;
            }
            catch (Exception ex)
            {
                Session.Log("Error install: " + Utils.ExpandToString(ex)!);
                ShowError(ex);
                UninstallViewResult = false;
                return false;

            }
        }

    }
}
