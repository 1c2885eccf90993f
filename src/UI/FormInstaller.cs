/*
 * Runs a Windows Forms installer wizard that shows one child control at a time in a content panel
 * and moves to the next step when that control raises OnClosed. On load it either checks the
 * registry for a stored token, then offers to reuse it or to choose a key type, or, in uninstall
 * view, shows uninstall options. Token or license-key entry sets the session token. PHP and .NET
 * products are then fetched, unknown installed folders are added, and the result is shown for
 * selection; install options, configuration or direct installation follow. Each shown screen is
 * recorded on a stack so Back can return to the one before it.
 */
namespace PrinoDor.Installer.UI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using PrinoDor.Installer.Lib;
    using static PrinoDor.Installer.Lib.Net;

    /// <summary>
    /// Holds wizard state across screens: the product lists are replaced by ShowProducts or
    /// ActionUninstall and later read by the selection, configure and install steps.
    /// </summary>
    public class FormInstaller : FormBase, IScreen
    {
        private Panel panelContent;
        public ISession Session { get; private set; }
        /// <summary>
        /// Set at the end of Show to the control just placed in the panel; the Show* helpers cast
        /// it to the expected control type right after calling Show.
        /// </summary>
        public ControlBase CurrentControl { get; private set; }
        public IList<Product> CurrentProducts { get; private set; }
        public IList<InstalledUnknownProduct> CurrentInstalledUnknownProducts { get; private set; }
        public Installer CurrentInstaller { get; private set; }
        /// <summary>
        /// Set by token or license entry; when true, GetProducts writes the session token to the
        /// registry once products have loaded.
        /// </summary>
        public bool SaveToken { get; set; }
        /// <summary>
        /// Read only in FormInstaller_Load to choose the first screen: key selection when false,
        /// uninstall options when true.
        /// </summary>
        public bool IsUninstallView { get; set; }

        /// <summary>
        /// Screen history: Show pushes every screen except Info and Progress, so the top entry is
        /// the current screen and the one beneath it is the Back target.
        /// </summary>
        public Stack<ScreenType> PreviousScreens = new Stack<ScreenType>();

        /// <summary>
        /// Only builds the controls; it sets no session or installer and attaches no Load or
        /// FormClosing handlers, so the wizard does not start from here.
        /// </summary>
        public FormInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Missing product lists or installer default to empty lists and a new Installer for the
        /// session, so later steps can read them without null checks. The first screen is chosen in
        /// the Load handler, not here.
        /// </summary>
        public FormInstaller(ISession session, IList<Product> products = null, IList<InstalledUnknownProduct> installedUnknownProducts = null, Installer installer = null, bool uninstallView = false)
        {
            this.Session = session;
            this.CurrentInstaller = installer ?? new Installer(this.Session);
            this.Load += FormInstaller_Load;

            this.CurrentProducts = products ?? new List<Product>();
            this.CurrentInstalledUnknownProducts = installedUnknownProducts ?? new List<InstalledUnknownProduct>();
            this.FormClosing += FormInstaller_FormClosing;

            IsUninstallView = uninstallView;
        }

        private void FormInstaller_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        private void FormInstaller_Load(object sender, EventArgs args)
        {
            if (!IsUninstallView)
            {
                this.ShowUsePreviousOrKeyType();
                return;
            }

            this.ShowUninstallAll();
        }

        private Panel panelToolbox;
        private System.Windows.Forms.Button buttonBack;

        /// <summary>
        /// Extends the base layout with a content panel that fills mainPanel and a hidden toolbox
        /// holding a Back button at the bottom. mainPanel is placed at x=298 with width 186 inside
        /// a 484x361 client area.
        /// </summary>
        public override void InitializeComponent()
        {
            base.InitializeComponent();
            this.panelToolbox = new Panel();
            this.panelContent = new Panel();
            this.buttonBack = new Button();
            this.mainPanel.SuspendLayout();
            this.panelToolbox.SuspendLayout();
            this.SuspendLayout();

            // Add our controls to the form
            this.mainPanel.Controls.Add(panelContent);
            this.mainPanel.Controls.Add(panelToolbox);
            this.mainPanel.Location = new System.Drawing.Point(298, 0);
            this.mainPanel.Size = new System.Drawing.Size(186, 361);

            // panelToolbox
            this.panelToolbox.Controls.Add(this.buttonBack);
            this.panelToolbox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.panelToolbox.Name = "panelToolbox";
            this.panelToolbox.Size = new System.Drawing.Size(186, 40);
            this.panelToolbox.Location = new System.Drawing.Point(0, this.mainPanel.Height - panelToolbox.Height);
            this.panelToolbox.Padding = new System.Windows.Forms.Padding(5, 5, 5, 5);
            this.panelToolbox.TabIndex = 0;
            this.panelToolbox.BringToFront();
            this.panelToolbox.Visible = false;
            // panelContent
            this.panelContent.Dock = DockStyle.Fill;
            this.panelContent.Location = new System.Drawing.Point(0, 0);
            this.panelContent.Name = "panelContent";
            this.panelContent.Size = new System.Drawing.Size(186, 315);
            this.panelContent.TabIndex = 1;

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

            // Form specific settings
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(FormInstaller));
            this.ClientSize = new System.Drawing.Size(484, 361);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormInstaller";

            this.Controls.SetChildIndex(this.mainPanel, 0);
            this.mainPanel.ResumeLayout(false);
            this.panelToolbox.ResumeLayout(false);
            this.Padding = new Padding(10);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Clears the content panel, adds a new control for the requested screen, wires its
        /// OnClosed to the next wizard action and sets the window title. Back is cleared with a
        /// null handler here; callers that want Back call AttachEventToBack after Show. Only the
        /// Token and LicenseKey handlers use isUser.
        /// </summary>
        public virtual void Show(ScreenType screenType, bool isUser)
        {
            switch (screenType)
            {
                // Error and Info get empty OnClosed handlers, so closing them does not move the
                // wizard on.
                case ScreenType.Error:
                    this.panelContent.Controls.Clear();
                    var cerror = new ControlError();
                    cerror.Dock = DockStyle.Fill;
                    cerror.OnClosed += (s, e) => { };
                    cerror.AttachEventToBack(null);
                    this.panelContent.Controls.Add(cerror);
                    break;

                case ScreenType.Info:
                    this.panelContent.Controls.Clear();
                    var cinfo = new ControlInfo();
                    cinfo.Dock = DockStyle.Fill;
                    cinfo.OnClosed += (s, e) => { };
                    cinfo.AttachEventToBack(null);
                    this.panelContent.Controls.Add(cinfo);
                    break;

                case ScreenType.UsePrevious:
                    this.panelContent.Controls.Clear();
                    var cusePrevious = new ControlUsePrevious();
                    cusePrevious.Dock = DockStyle.Fill;
                    // Closing this screen either loads products with the stored token or releases
                    // it and returns to key selection.
                    cusePrevious.OnClosed += (s, e) => { this.ActionUsePrevious(cusePrevious); };
                    cusePrevious.AttachEventToBack(null);
                    this.panelContent.Controls.Add(cusePrevious);
                    this.Text = "PrinoDor Installer - Selection";
                    break;

                case ScreenType.KeyType:
                    this.panelContent.Controls.Clear();
                    var ckeytype = new ControlKeyType();
                    ckeytype.Dock = DockStyle.Fill;
                    ckeytype.OnClosed += (s, e) => { this.ActionCheckKeyType(ckeytype); };
                    ckeytype.AttachEventToBack(null);
                    this.panelContent.Controls.Add(ckeytype);
                    this.Text = "PrinoDor Installer - Selection";
                    break;

                case ScreenType.Token:
                    this.panelContent.Controls.Clear();
                    var ctoken = new ControlToken();
                    ctoken.Dock = DockStyle.Fill;
                    ctoken.OnClosed += (s, e) =>
                    {
                        // Products are fetched only when the token was stored; on failure
                        // ActionCheckToken has already switched to the error screen.
                        if (this.ActionCheckToken(ctoken, isUser))
                            this.ActionGetProducts();
                    };
                    ctoken.AttachEventToBack(null);
                    this.panelContent.Controls.Add(ctoken);
                    this.Text = "PrinoDor Installer - Token Entry";
                    break;

                case ScreenType.LicenseKey:
                    this.panelContent.Controls.Clear();
                    var ckey = new ControlRegister();
                    ckey.Dock = DockStyle.Fill;
                    ckey.OnClosed += (s, e) =>
                    {
                        if (this.ActionCheckLicenceKey(ckey, isUser))
                            this.ActionGetProducts();
                    };
                    ckey.AttachEventToBack(null);
                    this.panelContent.Controls.Add(ckey);
                    this.Text = "PrinoDor Installer - License Key Entry";
                    break;

                case ScreenType.Products:
                    this.panelContent.Controls.Clear();
                    // The selection screen works on the same installer and product lists that the
                    // install step later reads.
                    var cselect = new ControlProducts(this.CurrentInstaller);
                    cselect.Dock = DockStyle.Fill;
                    cselect.LoadData(this.CurrentProducts, this.CurrentInstalledUnknownProducts);
                    cselect.OnClosed += (s, e) =>
                    {
                        // Checked in order: install options come before configuration, which comes
                        // before direct install. Each check calls MarkInstallFiles again.
                        if (this.CheckIfSomethingChanged())
                        {
                            if (this.CheckIfNeedsToShowInstallOptions())
                                this.ActionInstallOptions();
                            else if (this.CheckIfNeedsToShowConfigure())
                                this.ActionConfigure();
                            else
                                this.ActionInstall();
                        }
                        else
                            MessageBox.Show("Please select at least one product to configure.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    };
                    cselect.AttachEventToBack(null);
                    this.panelContent.Controls.Add(cselect);
                    this.Text = "PrinoDor Installer - Products Selection";
                    break;

                case ScreenType.InstallOptions:
                    this.panelContent.Controls.Clear();
                    var coptions = new ControlInstallOptions();
                    coptions.Dock = DockStyle.Fill;
                    coptions.OnClosed += (s, e) =>
                    {
                        // The chosen type and environment options go into InstallOptions, which
                        // ActionInstall passes to Install.
                        this.InstallOptions.InstallationOption = coptions.InstallationType;
                        this.InstallOptions.EnvOptions = coptions.EnvOptions;
                        if (this.CheckIfNeedsToShowConfigure())
                            this.ActionConfigure();
                        else
                            this.ActionInstall();
                    };
                    coptions.AttachEventToBack(null);
                    this.panelContent.Controls.Add(coptions);
                    this.Text = "PrinoDor Installer - Configuration";
                    break;

                case ScreenType.Configure:
                    this.panelContent.Controls.Clear();
                    var cconfigure = new ControlConfigure();
                    cconfigure.Dock = DockStyle.Fill;
                    cconfigure.LoadData(this.CurrentInstaller, this.CurrentProducts);
                    cconfigure.OnClosed += (s, e) =>
                    {
                        this.ActionInstall();
                    };
                    cconfigure.AttachEventToBack(null);
                    this.panelContent.Controls.Add(cconfigure);
                    this.Text = "PrinoDor Installer - Configuration";
                    break;

                // Progress has no OnClosed handler; it is left when ActionInstall or
                // ActionUninstall closes the form or shows an error.
                case ScreenType.Progress:
                    this.panelContent.Controls.Clear();
                    var cprogress = new ControlProgress();
                    cprogress.Dock = DockStyle.Fill;
                    cprogress.AttachEventToBack(null);
                    this.panelContent.Controls.Add(cprogress);
                    this.Text = "PrinoDor Installer - Progress";
                    break;

                case ScreenType.UninstallOptions:
                    this.panelContent.Controls.Clear();
                    var cUninstallOptions = new ControlUninstallOptions();
                    cUninstallOptions.Dock = DockStyle.Fill;
                    cUninstallOptions.OnClosed += (s, e) =>
                    {
                        this.ActionUninstall(cUninstallOptions);
                    };
                    cUninstallOptions.AttachEventToBack(null);
                    this.panelContent.Controls.Add(cUninstallOptions);
                    this.Text = "PrinoDor Installer - Selection";
                    break;
            }

            // Info and Progress are never pushed, so Back skips over them.
            switch (screenType)
            {
                case ScreenType.Info:
                    break;
                case ScreenType.Progress:
                    break;
                default:
                    this.PreviousScreens.Push(screenType);
                    break;
            }

            // Every case above clears the panel and adds one control, so index 0 is the new
            // screen. A screen type with no case leaves the panel untouched, and the old control
            // stays current.
            this.CurrentControl = this.panelContent.Controls.Count > 0 ? this.panelContent.Controls[0] as ControlBase : null;
            // Lets the new control paint before the caller goes on, for example before the
            // blocking calls that follow ShowInfo.
            Application.DoEvents();
        }

        /// <summary>
        /// A constant false, so every registry, product and install call in this form is given
        /// false for its user flag.
        /// </summary>
        public bool IsUser => false;

        /// <summary>
        /// Two entries are needed because the top one is the current screen; with only one there is
        /// nothing to go back to.
        /// </summary>
        public bool HasPreviousScreen()
        {
            if (PreviousScreens.Count >= 2)
                return true;
            return false;
        }

        /// <summary>
        /// Discards the current screen, then pops the previous one, which Show pushes again when it
        /// is redisplayed. Example: the stack KeyType, Token (top) pops Token, returns KeyType and
        /// leaves the stack empty; Show(KeyType) then pushes KeyType back. With a single entry it
        /// returns Error.
        /// </summary>
        public ScreenType GetPreviousScreen()
        {
            this.PreviousScreens.Pop();
            if (PreviousScreens.Count > 0)
                return PreviousScreens.Pop();
            return ScreenType.Error;
        }

        /// <summary>
        /// Gives the current control no Back handler on the first screen. Otherwise it attaches one
        /// that shows the previous screen and then rewires Back for that screen, so Back can be
        /// pressed repeatedly.
        /// </summary>
        private void AttachEventToBack()
        {
            if (!HasPreviousScreen())
                this.CurrentControl.AttachEventToBack(null);
            else
                this.CurrentControl.AttachEventToBack(() =>
                {
                    this.Show(this.GetPreviousScreen(), this.IsUser);
                    this.AttachEventToBack();
                });
        }

        /// <summary>
        /// A null exception is ignored. The error screen is pushed onto the history, so Back from
        /// it pops Error and returns to the screen that failed.
        /// </summary>
        public void ShowError(Exception ex)
        {
            if (ex == null)
                return;
            this.Show(ScreenType.Error, this.IsUser);
            (this.CurrentControl as ControlError).Show(ex.ExpandToMessage());
            this.AttachEventToBack();
        }

        /// <summary>
        /// Info is not pushed, and this method attaches no Back handler, so the null handler set by
        /// Show stays in place.
        /// </summary>
        public void ShowInfo(string message)
        {
            this.Show(ScreenType.Info, this.IsUser);
            (this.CurrentControl as ControlInfo).ShowInfo(message);
        }

        /// <summary>
        /// Stores the chosen key type in the session, then goes to license-key entry for
        /// KeyType.LicenceKey and to token entry for any other type.
        /// </summary>
        public bool ActionCheckKeyType(ControlKeyType control)
        {
            try
            {
                this.Session.SetKeyType(control.KeyType);
                if (control.KeyType == KeyType.LicenceKey)
                {
                    this.Show(ScreenType.LicenseKey, this.IsUser);
                    this.AttachEventToBack();
                    return true;
                }

                this.Show(ScreenType.Token, this.IsUser);
                this.AttachEventToBack();
                return true;
            }
            catch (Exception ex)
            {
                this.Session.Log("Error checking key type: " + ex.ExpandToString());
                this.ShowError(ex);
                return false;
            }
        }

        /// <summary>
        /// Shows a searching message, blocks the UI thread for one second, then reads the stored
        /// token. An empty or missing token leads to key-type selection; otherwise the user is
        /// offered the stored token.
        /// </summary>
        private void ShowUsePreviousOrKeyType()
        {
            ShowInfo("Searching previous keys");
            Application.DoEvents();
            Task.Delay(1000).Wait();
            var token = this.GetToken(this.IsUser);
            if (string.IsNullOrEmpty(token))
            {
                Show(ScreenType.KeyType, IsUser);
                AttachEventToBack();
                return;
            }
            Show(ScreenType.UsePrevious, IsUser);
            AttachEventToBack();
        }

        /***
         * Release the stored registration automatically
         * Also called when the user selects not to reuse the previous token
         */
        private void ReleaseStoredRegistration(HttpClient client = null)
        {
            // The client argument is handed on as given, and Application.DoEvents is passed
            // alongside it.
            Registration.ReleaseStored(this.Session, this.IsUser, client, Application.DoEvents);
        }

        /// <summary>
        /// Reuse relies on GetToken having already put the stored token into the session, so
        /// ShowProducts can go straight to GetProducts. Declining shows an info message, releases
        /// the stored registration and then returns to key selection.
        /// </summary>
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
                this.Show(ScreenType.KeyType, this.IsUser);
                this.AttachEventToBack();
                return true;
            }
            catch (Exception ex)
            {
                this.Session.Log("Error checking key type: " + ex.ExpandToString());
                this.ShowError(ex);
                return false;
            }
        }

        /// <summary>
        /// Only stores the token and the save flag; the registry write happens in GetProducts once
        /// products load.
        /// </summary>
        public bool ActionCheckToken(ControlToken control, bool isUser)
        {
            try
            {
                this.Session.SetToken(control.Token);
                this.SaveToken = control.SaveToken;
                return true;
            }
            catch (Exception ex)
            {
                this.Session.Log("Error checking token: " + ex.ExpandToString());
                this.ShowError(ex);
                return false;
            }

        }

        /// <summary>
        /// Registers the fixed registry path with the session, reads it back from the session and
        /// looks up its Token value. A found token is also set on the session. A missing one yields
        /// an empty string and leaves the session token unchanged.
        /// </summary>
        public string GetToken(bool isUser)
        {
            var key = @"SOFTWARE\PrinoDor\Installer";
            this.Session.SetRegistryTokenPath(key);
            var registryKey = this.Session.GetRegistryTokenPath();
            this.Session.Log("Checking registry key: " + registryKey);
            var token = Utils.GetRegistryValue(registryKey, "Token", isUser);
            if (token == null)
            {
                this.Session.Log("Registry key not found: " + registryKey);
                return string.Empty;
            }

            this.Session.SetToken(token);
            return token;
        }

        /// <summary>
        /// Sends the key to the registration service and takes the returned token as the session
        /// token. showUI false suppresses only the success box; failures still log and show the
        /// error screen.
        /// </summary>
        public bool ActionCheckLicenceKey(ControlRegister register, bool isUser, HttpClient client = null, bool showUI = true)
        {
            try
            {
                var licence = register.LicenseKey;
                ShowInfo("Registering");
                var response = Utils.Run(() => Net.Register("https://registration.example/api/els/server/register", licence, client), Application.DoEvents, 10);
                this.Session.SetToken(response.Token);
                this.SaveToken = register.SaveToken;
                // The same token is stored under both Token and PhpToken, as GetProducts also
                // does.
                if (this.SaveToken)
                {
                    Utils.AddRegistryValue(@"SOFTWARE\PrinoDor\Installer", "Token", response.Token, isUser);
                    Utils.AddRegistryValue(@"SOFTWARE\PrinoDor\Installer", "PhpToken", response.Token, isUser);
                }

                if (showUI)
                    MessageBox.Show("License registered successfully!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                this.Session.Log("Error checking token: " + ex.ExpandToString());
                this.ShowError(ex);
                return false;
            }
        }


        /// <summary>
        /// CurrentProducts must be set before GetInstalledUnknownProducts runs, because that method
        /// compares installed folders against it.
        /// </summary>
        private bool ShowProducts(HttpClient client = null)
        {
            var products = this.GetProducts(client);
            if (products == null)
                return false;

            this.CurrentProducts = products;
            this.CurrentInstalledUnknownProducts = this.GetInstalledUnknownProducts();
            this.Show(ScreenType.Products, this.IsUser);
            this.AttachEventToBack();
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
                this.Session.Log("Error install: " + ex.ExpandToString());
                this.ShowError(ex);
                return false;
            }
        }

        /// <summary>
        /// Throws ArgumentException when the session has no token. PHP and .NET products load
        /// separately, so an authorization failure on one repository does not block the other.
        /// </summary>
        public IList<Product> GetProducts(HttpClient client = null)
        {
            var token = this.Session.GetToken();
            if (string.IsNullOrEmpty(token))
                throw new ArgumentException("Token is not set. Please enter your token or register a license key.");
            ShowInfo("Loading Products");
            var installer = new Installer(this.Session);
            var results = new[]{
                LoadProduct(()=> installer.GetPhpProducts(client), "PHP", "PHP"),
                LoadProduct(()=> installer.GetDotNetProducts(client), "DotNet", ".NET"),
            };
            // Throws only when both loads returned an authorization error, and rethrows the PHP
            // one. If one load succeeded, the failed one stays in the list as a placeholder
            // product.
            if (results.All(l => l.Item2 != null))
                throw results[0].Item2;

            // The token is saved only after at least one product set has loaded.
            if (SaveToken)
            {
                Utils.AddRegistryValue(@"SOFTWARE\PrinoDor\Installer", "Token", token, IsUser);
                Utils.AddRegistryValue(@"SOFTWARE\PrinoDor\Installer", "PhpToken", token, IsUser);
            }

            var products = results.Select(l => l.Item1).ToList();
            this.Session.Log("Products loaded: " + products.Count);
            this.Session.Log("Marking installed products");
            installer.MarkInstalledProducts(products, this.IsUser, client);

            return products;
        }

        /// <summary>
        /// Returns the loaded product with no error. For a 401 or 403 RepositoryException it
        /// returns a placeholder named after the repository with a Not Authenticated title,
        /// together with that exception. The exception is sought first inside a flattened
        /// AggregateException, then as the exception itself.
        /// </summary>
        private (Product, RepositoryException) LoadProduct(Func<Product> load, string name, string title)
        {
            try
            {
                var product = Utils.Run(load, Application.DoEvents, 10);
                return (product, null);
            }
            catch (Exception ex)
            {
                AggregateException aggregateException = ex as AggregateException;

                var rex = aggregateException?.Flatten().InnerExceptions.OfType<RepositoryException>().FirstOrDefault();
                if (rex == null)
                    rex = ex as RepositoryException;
                int? code = (int?)rex?.StatusCode;
                // Example: 403 gives a placeholder, 404 is rethrown, and no RepositoryException
                // gives a null code, which is also rethrown.
                if (code != 401 && code != 403)
                    throw;
                this.Session.Log($"{title} products not available: {code} {rex.Message}");

                return (new Product
                {
                    Name = name,
                    Title = $"{title} (Not Authenticated)",
                }, rex);
            }
        }

        /// <summary>
        /// Returns the installed folders that no file of CurrentProducts claims, each folder at
        /// most once. A folder is dropped when any file's InstalledProduct.Folder equals it, and
        /// repeats are removed by the Any check.
        /// </summary>
        public IList<InstalledUnknownProduct> GetInstalledUnknownProducts()
        {
            var installed = Products.GetInstalledUnknownProducts(this.IsUser);
            // Other Product folders that installed, but not in the list of products
            var unknownProducts = new List<InstalledUnknownProduct>();
            foreach (var unknownProduct in installed)
            {
                bool isExists = false;
                // Walks every file of every current product once per installed entry.
                CurrentInstaller.ForEachFile(CurrentProducts, (f) =>
                {
                    if (f.InstalledProduct?.Folder == unknownProduct.Folder)
                        isExists = true;
                });

                if (!isExists && !unknownProducts.Any(y => y.Folder == unknownProduct.Folder))
                    unknownProducts.Add(unknownProduct);
            }

            return unknownProducts;
        }


        /// <summary>
        /// A selection that neither adds nor removes anything returns false, which the products
        /// screen reports with an error message box.
        /// </summary>
        public bool CheckIfSomethingChanged()
        {
            var filesStatus = this.CurrentInstaller.MarkInstallFiles(this.CurrentProducts);
            if (filesStatus.MustUninstallCount == 0 && filesStatus.MustInstallCount == 0)
            {
                this.Session.Log("No changes detected,nothing to install or uninstall");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps only products with no .NET file in any version or subversion. A product with no
        /// versions passes, since All over an empty sequence is true.
        /// </summary>
        private IList<Product> PhpProducts()
        {
            return this.CurrentProducts
                .Where(p => p.Versions.All(v => v.SubVersions.All(s => s.Files.All(f => !Installer.IsDotNetFile(f))))).ToList();
        }

        /// <summary>
        /// Only the PHP products are counted: configuration is shown when some of their files must
        /// be installed, and removals alone skip it.
        /// </summary>
        public bool CheckIfNeedsToShowConfigure()
        {
            var filesStatus = this.CurrentInstaller.MarkInstallFiles(this.PhpProducts());
            if (filesStatus.MustInstallCount == 0)
            {
                this.Session.Log("No new installation needed");
                return false;
            }
            return true;
        }


        /// <summary>
        /// Returns false when PHP products have nothing to install or uninstall. Otherwise any
        /// unknown installed folder forces the options screen. Failing that, the screen is shown
        /// when something is already installed and installs outnumber uninstalls. Example:
        /// installed 2, install 3, uninstall 1 gives 3-1=2&gt;0, so true; with uninstall 3 the
        /// difference is 0, so false.
        /// </summary>
        public bool CheckIfNeedsToShowInstallOptions()
        {
            var filesStatus = this.CurrentInstaller.MarkInstallFiles(this.PhpProducts());
            var needInstall = filesStatus.MustInstallCount != 0 || filesStatus.MustUninstallCount != 0;
            if (!needInstall)
                return false;

            if (this.CurrentInstalledUnknownProducts != null && this.CurrentInstalledUnknownProducts.Count > 0)
            {
                this.Session.Log("There are unknown products installed, need to install options");
                return true;
            }

            return filesStatus.InstalledCount > 0 && (filesStatus.MustInstallCount - filesStatus.MustUninstallCount) > 0;
        }

        public bool ActionConfigure()
        {
            try
            {
                this.Show(ScreenType.Configure, this.IsUser);
                this.AttachEventToBack();
                return true;

            }
            catch (Exception ex)
            {
                this.Session.Log("Error configure: " + ex.ExpandToString());
                this.ShowError(ex);
                return false;
            }
        }

        public bool ActionInstallOptions()
        {
            try
            {
                this.Show(ScreenType.InstallOptions, this.IsUser);
                this.AttachEventToBack();
                return true;


            }
            catch (Exception ex)
            {
                this.Session.Log("Error install options: " + ex.ExpandToString());
                this.ShowError(ex);
                return false;
            }
        }
        /// <summary>
        /// Acts only while the progress screen is current; otherwise the message is just logged.
        /// </summary>
        public void UpdateProgress(string message, int step, int max)
        {
            if (this.CurrentControl is ControlProgress progressControl)
            {
                progressControl.UpdateProgress(message, step, max);
                Application.DoEvents();
            }
            else
                this.Session.Log("Progress control is not available.");
        }
        /// <summary>
        /// Shows the progress screen, then runs Install through Utils.Run with
        /// Application.DoEvents. After installation it saves the installed products, sets the final
        /// progress step, shows a completion message with any restart notice, and closes the form.
        /// </summary>
        public bool ActionInstall()
        {
            try
            {
                this.Show(ScreenType.Progress, this.IsUser);
                this.AttachEventToBack();
                Utils.Run(() =>
                {
                    // InstallOptions holds the default AlongSide option unless the options screen
                    // replaced its values.
                    CurrentInstaller.Install(this.CurrentProducts, this.CurrentInstalledUnknownProducts, this.InstallOptions,
                        @"C:\Program Files", (String message, int step, int max) =>
                        {
                            // Invoke runs the update on the form's thread, where the progress
                            // control lives, and that thread is then held for two seconds per
                            // step.
                            this.Invoke(new Action(() =>
                            {
                                UpdateProgress(message, step, max);
                                Thread.Sleep(2000);
                            }));
                        }, this.IsUser);
                }, Application.DoEvents, 10);
                this.Session.Log("Saving installed products");
                this.CurrentInstaller.SaveInstalledProducts(this.CurrentProducts, this.IsUser);
                UpdateProgress("Updating completed", 1, 1);
                MessageBox.Show("Updating completed successfully" + this.RestartNotice(), "Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
                this.Close();
                return true;
            }
            catch (Exception ex)
            {
                this.Session.Log("Error install: " + ex.ExpandToString());
                this.ShowError(ex);
                return false;
            }
        }

        /// <summary>
        /// Lists files whose RebootRequired flag converts to true; Convert.ToBoolean turns a null
        /// flag into false. With no such file it returns an empty string, so the message is
        /// unchanged.
        /// </summary>
        private string RestartNotice()
        {
            var needsReboot = new List<string>();
            this.CurrentInstaller.ForEachFile(CurrentProducts, (file) =>
            {
                if (Convert.ToBoolean(file.Flags["RebootRequired"]))
                    needsReboot.Add(file.Name);
            });

            if (needsReboot.Count > 0)
                return "\n\nRestart Windows to finish setting up:\n" + string.Join("\n", needsReboot);
            return "";
        }

        /// <summary>
        /// Starts as AlongSide; the options screen overwrites its option and environment settings.
        /// </summary>
        public InstallationOptions InstallOptions { get; private set; } = new InstallationOptions
        {
            InstallationOption = InstallationType.AlongSide,
        };

        /// <summary>
        /// True when the user keeps products or the uninstall succeeds, false when the uninstall
        /// fails.
        /// </summary>
        public bool UninstallViewResult { get; set; }

        private void ShowUninstallAll()
        {
            this.Show(ScreenType.UninstallOptions, this.IsUser);
            this.AttachEventToBack();
        }

        /// <summary>
        /// Keep closes the form without changes. Otherwise every installed product is reloaded,
        /// converted and marked as installed, then marked for removal, and the same Install call as
        /// in ActionInstall removes them.
        /// </summary>
        private bool ActionUninstall(ControlUninstallOptions control)
        {
            try
            {
                if (control.Keep)
                {
                    UninstallViewResult = true;
                    this.Close();
                    return true;
                }

                var uninstallproducts = Products.Convert(Products.GetInstalledProducts(this.IsUser, null));
                CurrentProducts = uninstallproducts;
                CurrentInstaller.MarkInstalledProducts(uninstallproducts, IsUser, null);
                // These two flags are the only difference from the install path before Install
                // runs.
                CurrentInstaller.MarkInstallFiles(uninstallproducts, false, true);
                this.Show(ScreenType.Progress, this.IsUser);
                this.AttachEventToBack();
                Utils.Run(() =>
                {
                    CurrentInstaller.Install(CurrentProducts, CurrentInstalledUnknownProducts, InstallOptions,
                        @"C:\Program Files", (String message, int step, int max) =>
                        {
                            this.Invoke(new Action(() =>
                            {
                                UpdateProgress(message, step, max);
                                Thread.Sleep(2000);
                            }));
                        }, this.IsUser);
                }, Application.DoEvents, 10);
                this.Session.Log("Saving installed products");
                this.CurrentInstaller.SaveInstalledProducts(this.CurrentProducts, this.IsUser);
                // The registration is released only after the products are saved; an earlier
                // exception leaves it in place and shows the error screen.
                ReleaseStoredRegistration();
                UpdateProgress("Uninstall products completed", 1, 1);
                MessageBox.Show("Uninstall products completed successfully" + this.RestartNotice(), "Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
                UninstallViewResult = true;
                this.Close();
                return true;
            }
            catch (Exception ex)
            {
                this.Session.Log("Error install: " + ex.ExpandToString());
                this.ShowError(ex);
                UninstallViewResult = false;
                return false;
            }
        }
    }
}
