/*
 * Tests that drive FormInstaller inside Ui.Run by clicking and typing into named controls, then
 * check which screen is CurrentControl and what reached the Session and the registry value read
 * back by Read. Some tests instead call FormInstaller.GetProducts or Registration.ReleaseStored
 * directly, passing a handler built by Answering that returns canned HTTP responses. Registry
 * values are seeded with Utils.AddRegistryValue before a form starts, because the screens read
 * them on entry. Some registry checks run after Ui.Run returns, so they see the state left once
 * the UI work is done.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows.Forms;
using PrinoDor.Installer.Lib;
using PrinoDor.Installer.UI;
using Xunit;

namespace PrinoDor.Installer.Tests
{
    /// <summary>The wizard's screens up to the choice of products.</summary>
    public class WizardTests : TestBase
    {
        /// <summary>
        /// Entering a served token should reach the products screen with php listed before dotnet,
        /// and the token should be held both in the Session and in the registry value "Token".
        /// </summary>
        [Fact]
        public void Token_LoadsBothFamiliesAndIsSaved()
        {
            using (Serving("8.3.1"))
                Ui.Run(() =>
                {
                    var form = EnterToken(Token);
                    var products = Assert.IsType<ControlProducts>(form.CurrentControl).Products;
                    Assert.Equal(new[] { "php", "dotnet" }, products.Select(p => p.Name));
                    Assert.Equal(Token, Session.GetToken());
                    Assert.Equal(Token, Read("Token"));
                });
        }

        /// <summary>
        /// A token the served repository refuses should lead to ControlError with the 401 status in
        /// its text box, and nothing should be written to "Token".
        /// </summary>
        [Fact]
        public void Token_RefusedByTheRepositoryShowsTheErrorAndIsNotSaved()
        {
            using (Serving("8.3.1"))
                Ui.Run(() =>
                {
                    var form = EnterToken("unknown");
                    Assert.IsType<ControlError>(form.CurrentControl);
                    Assert.Contains("401", Ui.Find<TextBox>(form.CurrentControl, "textBoxError").Text);
                    Assert.Null(Read("Token"));
                });
        }

        /// <summary>
        /// Runs without Serving. A whitespace-only token should raise exactly one message box
        /// captioned "Validation Error", and the form should stay on ControlToken.
        /// </summary>
        [Fact]
        public void Token_BlankIsRefusedByItsCheck()
        {
            Ui.Run(() =>
            {
                // Assigned inside the lambda because ClosingMessageBoxes returns the captions it
                // closed, not the action's result.
                FormInstaller form = null;
                var captions = Ui.ClosingMessageBoxes(() => form = EnterToken("   "));
                Assert.Equal(new[] { "Validation Error" }, captions);
                Assert.IsType<ControlToken>(form.CurrentControl);
            });
        }

        [Fact]
        public void UsePrevious_LoadsProductsWithTheSavedToken()
        {
            // Seeded before the form is built so the UsePrevious screen has a saved token to
            // offer.
            Utils.AddRegistryValue(Key, "Token", Token);
            using (Serving("8.3.1"))
                Ui.Run(() =>
                {
                    var form = Ui.Start(new FormInstaller(Session), ScreenType.UsePrevious);
                    Ui.Click(form.CurrentControl, "buttonUsePrevious");
                    Assert.Equal(2, Assert.IsType<ControlProducts>(form.CurrentControl).Products.Count);
                });
        }

        [Fact]
        public void Register_ReleasesTheStoredRegistrationAndClearsTheTokens()
        {
            // Both Token and PhpToken are seeded so the test can check that each one is cleared.
            Utils.AddRegistryValue(Key, "Token", Token);
            Utils.AddRegistryValue(Key, "PhpToken", Token);
            Ui.Run(() =>
            {
                var form = Ui.Start(new FormInstaller(Session), ScreenType.UsePrevious);
                // The licence server can't be had here: the failed release is logged and ignored
                Ui.Click(form.CurrentControl, "buttonRegister");
                Assert.IsType<ControlKeyType>(form.CurrentControl);
            });
            // The values read back as empty strings rather than null, so they are blanked rather
            // than deleted.
            Assert.Equal("", Read("Token"));
            Assert.Equal("", Read("PhpToken"));
        }

        [Fact]
        public void ReleaseStored_RefusedByTheServerStillClearsTheToken()
        {
            Utils.AddRegistryValue(Key, "Token", Token);
            var asked = false;
            // The handler sets asked only when the request is a POST and answers 409 Conflict. The
            // token must still end up cleared despite that refusal.
            Registration.ReleaseStored(Session, false, Answering(request =>
            {
                asked = request.Method == HttpMethod.Post;
                return new HttpResponseMessage(HttpStatusCode.Conflict);
            }));
            Assert.True(asked);
            Assert.Equal("", Read("Token"));
        }

        [Fact]
        public void LicenceKey_RefusedShowsTheErrorAndLeavesNoToken()
        {
            Ui.Run(() =>
            {
                // First, a blank key must be stopped by the validation message box. Then a
                // non-blank key, with no server answering, must show ControlError and record the
                // LicenceKey key type without leaving a token in the Session or the registry.
                var form = Ui.Start(new FormInstaller(Session), ScreenType.KeyType);
                Ui.Click(form.CurrentControl, "buttonLicenceKey");
                Assert.IsType<ControlRegister>(form.CurrentControl);
                Ui.Type(form.CurrentControl, "textBoxLicenseKey", "   ");
                var captions = Ui.ClosingMessageBoxes(() => Ui.Click(form.CurrentControl, "buttonRegister"));
                Assert.Equal(new[] { "Validation Error" }, captions);

                Ui.Type(form.CurrentControl, "textBoxLicenseKey", "KEY-1234");
                Ui.Click(form.CurrentControl, "buttonRegister");
                Assert.IsType<ControlError>(form.CurrentControl);
                Assert.Equal(KeyType.LicenceKey, Session.GetKeyType());
            });
            Assert.Null(Session.GetToken());
            Assert.Null(Read("Token"));
        }

        /// <summary>
        /// Fakes one repository family per request. Paths that start with "/php/" get the php
        /// status and all other paths get the dotnet status. For example, "/php/..." with php set
        /// to Unauthorized gives a 401 with an empty body, while a dotnet OK gives the body
        /// {"Name": "dotnet"}.
        /// </summary>
        private static HttpResponseMessage Family(HttpRequestMessage request, HttpStatusCode php, HttpStatusCode dotnet)
        {
            var isPhp = request.RequestUri.AbsolutePath.StartsWith("/php/");
            var code = isPhp ? php : dotnet;
            return new HttpResponseMessage(code)
            {
                Content = new StringContent(code == HttpStatusCode.OK ? $"{{\"Name\": \"{(isPhp ? "php" : "dotnet")}\"}}" : "")
            };
        }

        /// <summary>
        /// With php answering 401 and dotnet answering OK, both products should still be returned.
        /// Php becomes a placeholder titled "PHP (Not Authenticated)", while dotnet keeps its null
        /// Title and its Name from the JSON. With SaveToken set, the token should be saved.
        /// </summary>
        [Fact]
        public void GetProducts_AFamilyNotAuthenticatedGivesItsPlaceholder()
        {
            Session.SetToken(Token);
            Ui.Run(() =>
            {
                var form = new FormInstaller(Session) { SaveToken = true };
                var products = form.GetProducts(Answering(r => Family(r, HttpStatusCode.Unauthorized, HttpStatusCode.OK)));
                Assert.Equal(new[] { "PHP (Not Authenticated)", null }, products.Select(p => p.Title));
                Assert.Equal("dotnet", products[1].Name);
                Assert.Equal(Token, Read("Token"));
            });
        }

        /// <summary>
        /// When both families are refused, the exception should carry php's 401 rather than
        /// dotnet's 403. It should be thrown unwrapped, leave the token out of its message, and
        /// write nothing to the registry.
        /// </summary>
        [Fact]
        public void GetProducts_BothRefusedThrowsThePhpFailureAndSavesNoToken()
        {
            Session.SetToken(Token);
            Ui.Run(() =>
            {
                var form = new FormInstaller(Session) { SaveToken = true };
                var error = Assert.Throws<Net.RepositoryException>(() =>
                    form.GetProducts(Answering(r => Family(r, HttpStatusCode.Unauthorized, HttpStatusCode.Forbidden))));
                Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
                Assert.DoesNotContain(Token, error.Message);
            });
            Assert.Null(Read("Token"));
        }

        /// <summary>
        /// A 500 is not turned into a placeholder. Unlike the refused case, it surfaces wrapped in
        /// an AggregateException whose inner exception is the RepositoryException.
        /// </summary>
        [Fact]
        public void GetProducts_OtherFailuresAreNotPlaceholders()
        {
            Session.SetToken(Token);
            Ui.Run(() =>
            {
                var form = new FormInstaller(Session);
                var error = Assert.Throws<System.AggregateException>(() =>
                    form.GetProducts(Answering(r => Family(r, HttpStatusCode.InternalServerError, HttpStatusCode.OK))));
                Assert.Equal(HttpStatusCode.InternalServerError, Assert.IsType<Net.RepositoryException>(error.InnerException).StatusCode);
            });
        }

        [Fact]
        public void Products_OnePhpAtATimeWhileDotNetIsFree()
        {
            using (Serving("8.2.9", "8.3.1"))
                Ui.Run(() =>
                {
                    var form = EnterToken(Token);
                    var screen = Assert.IsType<ControlProducts>(form.CurrentControl);
                    var files = new Dictionary<string, ProductFile>();
                    // Indexes every file by name so that its Flags can be read after each click.
                    form.CurrentInstaller.ForEachFile(screen.Products, f => files[f.Name] = f);
                    // true.Equals copes with a null or non-bool flag value without a cast.
                    bool Checked(string name) => true.Equals(files[name].Flags["IsChecked"]);
                    var cont = Ui.Find<Button>(screen, "buttonUpdate");
                    Assert.False(cont.Enabled);

                    Ui.ClickFile(screen, "php-8.2.9-Win32-x64.zip");
                    Ui.ClickFile(screen, "runtime.msi");
                    // Checking 8.3.1 after 8.2.9 should uncheck 8.2.9, while runtime.msi stays
                    // checked. The continue button is enabled only while at least one file is
                    // checked.
                    Ui.ClickFile(screen, "php-8.3.1-Win32-x64.zip");
                    Assert.False(Checked("php-8.2.9-Win32-x64.zip"));
                    Assert.True(Checked("php-8.3.1-Win32-x64.zip"));
                    Assert.True(Checked("runtime.msi"));
                    Assert.True(cont.Enabled);

                    Ui.ClickFile(screen, "php-8.3.1-Win32-x64.zip");
                    Ui.ClickFile(screen, "runtime.msi");
                    Assert.False(cont.Enabled);
                });
        }

        [Fact]
        public void Back_ReturnsToTheScreenBefore()
        {
            using (Serving("8.3.1"))
                Ui.Run(() =>
                {
                    var form = EnterToken(Token);
                    // Two Backs should go from products to the token screen and then to the
                    // key-type screen, where buttonBack is hidden.
                    Ui.Click(form.CurrentControl, "buttonBack");
                    Assert.IsType<ControlToken>(form.CurrentControl);
                    Ui.Click(form.CurrentControl, "buttonBack");
                    Assert.IsType<ControlKeyType>(form.CurrentControl);
                    Assert.False(form.CurrentControl.Controls.Find("buttonBack", true)[0].Visible);
                });
        }

        /// <summary>
        /// Builds a php product with one version and one sub-version, holding one file per tuple,
        /// named hash plus ".zip". IsInstalled is either a boxed true or null, never false. The
        /// object cast gives both branches of the conditional one type.
        /// </summary>
        private static Product Php(params (string hash, bool installed, bool isChecked)[] files) => new Product
        {
            Name = "php",
            Versions = { new ProductVersion { SubVersions = { new ProductSubVersion {
                Files = files.Select(f => new ProductFile
                {
                    Name = f.hash + ".zip",
                    Hash = f.hash,
                    Flags = { ["IsInstalled"] = f.installed ? (object)true : null, ["IsChecked"] = f.isChecked }
                }).ToList() } } } }
        };

        [Fact]
        public void InstallOptions_ShownForPhpFromElsewhereOrWhenPhpIsAdded()
        {
            var unknown = new List<InstalledUnknownProduct> { new InstalledUnknownProduct { Folder = @"C:\php" } };
            // Builds a form from one product and the PHP installs found elsewhere, then asks
            // whether the install options screen is needed.
            bool Shown(Product product, List<InstalledUnknownProduct> found = null)
                => new FormInstaller(Session, new List<Product> { product }, found).CheckIfNeedsToShowInstallOptions();

            Assert.False(Shown(Php(("a", false, true))));
            Assert.True(Shown(Php(("a", false, true)), unknown));
            // An installed "a" kept and a new "b" added means PHP is being added, so the options
            // should be shown.
            Assert.True(Shown(Php(("a", true, true), ("b", false, true))));
            // One PHP swapped for another adds nothing
            Assert.False(Shown(Php(("a", true, false), ("b", false, true))));
            // Nothing changed: no options, even with PHP from elsewhere
            Assert.False(Shown(Php(("a", true, true)), unknown));
        }
    }
}
