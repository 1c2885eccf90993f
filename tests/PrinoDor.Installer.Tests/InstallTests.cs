/*
 * Drives the wizard and Lib.Installer end to end. PHP archives are downloaded from a local
 * repository process, unpacked, configured and recorded. .NET installers go through
 * WindowsStandIn, whose RunProcess override logs each command and lets a test play Windows' part
 * by writing or deleting Uninstall keys. Installed products are read back from the
 * InstalledProducts registry value, whose entries pair a hash with either a folder or a
 * DotNetRecord. Wizard steps run on an STA thread through Ui.Run, and message boxes are closed as
 * they appear while their captions are checked.
 */
using System;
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
    /// <summary>
    /// Stands in for Windows, which runs the .NET installers: a test says what each run does.
    /// </summary>
    public class WindowsStandIn : Lib.Installer
    {
        /// <summary>
        /// Each run is logged as "file arguments" in call order, so tests can assert the exact
        /// command lines.
        /// </summary>
        public readonly List<string> Runs = new List<string>();
        /// <summary>
        /// Gives each run's exit code and may register or unregister keys the way Windows would.
        /// </summary>
        private readonly Func<string, string, int> _run;

        public WindowsStandIn(ISession session, Func<string, string, int> run) : base(session)
        {
            _run = run;
        }

        /// <summary>
        /// Nothing is launched; the elevate flag plays no part here.
        /// </summary>
        protected override int RunProcess(string fileName, string arguments, bool elevate)
        {
            Runs.Add(fileName + " " + arguments);
            return _run(fileName, arguments);
        }
    }

    /// <summary>Configuring, installing and removing products.</summary>
    public class InstallTests : TestBase
    {
        private const string MsiId = "{6F2B3A10-5C7D-4E8F-9A1B-2C3D4E5F6A7B}";

        /// <summary>
        /// Finds one file by name across every product, version and sub-version. Single throws when
        /// the name is missing or appears twice.
        /// </summary>
        private static ProductFile File(IEnumerable<Product> products, string name)
            => products.SelectMany(p => p.Versions).SelectMany(v => v.SubVersions).SelectMany(s => s.Files).Single(f => f.Name == name);

        /// <summary>Picks the PHP archive on the Products screen, to go into the temp folder, and goes on.</summary>
        private void ChoosePhp(FormInstaller form, string archive)
        {
            var screen = Assert.IsType<ControlProducts>(form.CurrentControl);
            // The folder the user picks with Change
            File(screen.Products, archive).Flags["InstallFolder"] = Temp;
            Ui.ClickFile(screen, archive);
            // Moves on from the Products screen; each caller checks which screen follows.
            Ui.Click(screen, "buttonUpdate");
        }

        [Fact]
        public void ConfigurePhp_WritesTheTickedModulesAndIsFoundInstalledAgain()
        {
            const string archive = "php-8.3.1-Win32-x64.zip";
            // Serving starts the repository process and stores its URL in the registry; disposing
            // it stops the process.
            using (Serving("8.3.1"))
            {
                Ui.Run(() =>
                {
                    var form = EnterToken(Token);
                    ChoosePhp(form, archive);

                    var configure = Assert.IsType<ControlConfigure>(form.CurrentControl);
                    // Update starts disabled, and the modules list is opened before Update is
                    // clicked.
                    Assert.False(Ui.Find<Button>(configure, "buttonUpdate").Enabled);
                    Ui.Click(configure, "buttonModulesOpen");
                    var modules = Ui.Find<CheckedListBox>(configure, "listBoxModules");
                    Assert.Equal(new[] { "curl", "mbstring", "openssl" }, modules.Items.Cast<Php.Module>().Select(m => m.Name));
                    Ui.Click(configure, "buttonSelectAll");
                    // Selects all, then unticks index 1, which is mbstring, so curl and openssl
                    // stay ticked.
                    modules.SetItemChecked(1, false);

                    // The update blocks on its message box, so the box is closed as it appears.
                    // Exactly one box, captioned Update, may show.
                    var captions = Ui.ClosingMessageBoxes(() => Ui.Click(configure, "buttonUpdate"));
                    Assert.Equal(new[] { "Update" }, captions);
                });
                var ini = System.IO.File.ReadAllText(Path.Combine(Temp, "php-8.3.1-Win32-x64", "php.ini"));
                // The ini comes from the archive's development template with its LF line endings
                // kept, curl enabled and mbstring commented out.
                Assert.Equal("[PHP]\nextension=curl\n;extension=mbstring\nextension=openssl\n", ini);

                Ui.Run(() =>
                {
                    // A fresh form reads the products again, so the install must have been
                    // recorded beyond the first form.
                    var products = new FormInstaller(Session).GetProducts();
                    Assert.Equal(true, File(products, archive).Flags["IsInstalled"]);
                });
            }
        }

        [Fact]
        public void InstallOptions_ReplaceRemovesTheInstalledPhpWhenMoreIsAdded()
        {
            const string added = "php-8.3.1-Win32-x64.zip";
            // This older PHP folder must be deleted once Replace is chosen.
            var installed = Directory.CreateDirectory(Path.Combine(Temp, "php-8.2.9-Win32-x64")).FullName;
            using (var repository = Serving("8.2.9", "8.3.1"))
            {
                string hash;
                // The recorded hash is the lowercase hex SHA-256 of the 8.2.9 archive the
                // repository serves, tying the entry to that file.
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var archive = System.IO.File.OpenRead(Path.Combine(repository.Dir, "php", "8.2", "8.2.9", "php-8.2.9-Win32-x64.zip")))
                    hash = string.Concat(sha.ComputeHash(archive).Select(b => b.ToString("x2")));
                // Entries are written as hash/folder.
                Utils.AddRegistryValue(Key, "InstalledProducts", hash + "/" + installed);
                Ui.Run(() =>
                {
                    var form = EnterToken(Token);
                    ChoosePhp(form, added);

                    // With a PHP already recorded, the options screen comes before Configure.
                    Ui.Click(Assert.IsType<ControlInstallOptions>(form.CurrentControl), "buttonReplace");
                    var configure = Assert.IsType<ControlConfigure>(form.CurrentControl);
                    Ui.Click(configure, "buttonModulesOpen");
                    Assert.Equal(new[] { "Update" }, Ui.ClosingMessageBoxes(() => Ui.Click(configure, "buttonUpdate")));
                });
            }
            // Only the new folder stays recorded, and the old folder is gone.
            Assert.False(Directory.Exists(installed));
            Assert.Equal(Path.Combine(Temp, "php-8.3.1-Win32-x64"), Products.GetInstalledProducts().Single().Folder);
        }

        [Fact]
        public void PhpArchive_WithOneFolderBesideItsFilesIsInstalledWholeOnAnotherDriveAndRemoved()
        {
            // /dev/shm is another file system than the temp folder and the backups
            var folder = Directory.CreateDirectory(Path.Combine("/dev/shm", Path.GetRandomFileName())).FullName;
            try
            {
                // Both entries are empty: files at the archive's root plus one folder, ext.
                var zip = Path.Combine(Temp, "php.zip");
                using (var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
                {
                    archive.CreateEntry("php.exe");
                    archive.CreateEntry("ext/php_curl.dll");
                }
                var bytes = System.IO.File.ReadAllBytes(zip);
                var file = new ProductFile { Name = "php-8.3.1-nts.zip", Url = "https://repository.example/php.zip", Hash = "h" };
                var installer = new Lib.Installer(Session);
                // The client answers every request with the zip's bytes, so no repository process
                // is needed.
                installer.InstallFile(file, folder, new InstallationOptions(),
                    client: Answering(r => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }));
                // The install folder is named after the file without its .zip extension.
                var installed = Path.Combine(folder, "php-8.3.1-nts");
                Assert.True(System.IO.File.Exists(Path.Combine(installed, "php.exe")));
                Assert.True(System.IO.File.Exists(Path.Combine(installed, "ext", "php_curl.dll")));

                // Uninstalling empties the folder but keeps copies of the files under the per-user
                // Backups folder. They sit in a subfolder whose name starts with the product
                // folder's name and an underscore.
                installer.UninstallFile(file, new InstallationOptions());
                Assert.Empty(Directory.GetFileSystemEntries(folder));
                var backups = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrinoDorInstaller", "Backups");
                Assert.Contains(Directory.GetFiles(backups, "php_curl.dll", SearchOption.AllDirectories), f => f.Contains("php-8.3.1-nts_"));
            }
            finally
            {
                // Removes the /dev/shm folder even when an assert fails.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void DotNetInstaller_IsRecordedFoundWhileRegisteredAndRemovedWithMsiexec()
        {
            // msiexec /i registers the ProductCode, /x removes it, as on Windows
            var windows = new WindowsStandIn(Session, (file, arguments) =>
            {
                // /i registers the ProductCode; any other arguments unregister it.
                if (arguments.StartsWith("/i"))
                    RegisterUninstallKey(MsiId);
                else
                    UnregisterUninstallKey(MsiId);
                // 3010 is Windows Installer's success-with-restart code, so every run here
                // succeeds.
                return 3010;
            });
            using (Serving())
            {
                Ui.Run(() =>
                {
                    var form = EnterToken(Token, windows);
                    var screen = Assert.IsType<ControlProducts>(form.CurrentControl);
                    Ui.ClickFile(screen, "runtime.msi");
                    var captions = Ui.ClosingMessageBoxes(() => Ui.Click(screen, "buttonUpdate"));
                    Assert.Equal(new[] { "Update" }, captions);
                    // The 3010 exit code shows up as RebootRequired on the file.
                    Assert.Equal(true, File(form.CurrentProducts, "runtime.msi").Flags["RebootRequired"]);
                });
                Assert.StartsWith("msiexec.exe /i ", windows.Runs.Single());
                var installed = Products.GetInstalledProducts().Single();
                // A .NET install is recorded as dotnet|msi|ProductCode|file name in place of a
                // folder.
                Assert.Equal($"dotnet|msi|{MsiId}|runtime.msi", installed.Folder);

                // Without its Uninstall key the record is not reported, so a product removed
                // outside the installer drops out. The key is put back for the uninstall that
                // follows.
                UnregisterUninstallKey(MsiId);
                Assert.Empty(Products.GetInstalledProducts());
                RegisterUninstallKey(MsiId);

                // Skips the wizard and calls the installer's steps in the order it needs: mark,
                // install, then save.
                Session.SetToken(Token);
                IList<Product> products = null;
                Ui.Run(() => products = new FormInstaller(Session).GetProducts());
                // Unticking an installed file is what makes Install remove it.
                File(products, "runtime.msi").Flags["IsChecked"] = false;
                windows.MarkInstallFiles(products);
                windows.Install(products, new List<InstalledUnknownProduct>(), new InstallationOptions(), Temp);
                windows.SaveInstalledProducts(products);
                // The uninstall passes the quoted ProductCode to msiexec /x with /quiet.
                Assert.StartsWith($"msiexec.exe /x \"{MsiId}\" /quiet", windows.Runs.Last());
                Assert.Empty(Products.GetInstalledProducts());
            }
        }

        /// <summary>
        /// The record's hash matches the file's, so the file reads as installed. No copy of
        /// runtime.exe exists on disk for the uninstall to use.
        /// </summary>
        private static ProductFile BundleFile(Guid id) => new ProductFile
        {
            Name = "runtime.exe",
            Url = "https://repository.example/runtime.exe",
            Hash = "h1",
            InstalledProduct = new InstalledProduct { Hash = "h1", Folder = new DotNetRecord { Id = id.ToString("B").ToUpperInvariant(), FileName = "runtime.exe" }.ToString() }
        };

        [Fact]
        public void UninstallBundle_WithNoCachedCopyDownloadsItAgainAndRefusesAnotherBuild()
        {
            var id = Guid.NewGuid();
            var bundle = System.IO.File.ReadAllBytes(Bundle(Path.Combine(Temp, "runtime.exe"), id));
            var client = Answering(r => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bundle) });
            var windows = new WindowsStandIn(Session, (file, arguments) => 0);
            // Registered as Windows would after the bundle ran.
            RegisterUninstallKey(id.ToString("B"));

            var file = BundleFile(id);
            // With no copy on disk, the bundle comes through the client and is run with
            // /uninstall.
            windows.UninstallDotNetFile(file, client);
            Assert.Matches(@"runtime\.exe /uninstall /quiet /norestart ", windows.Runs.Single());
            // A successful uninstall clears the record from the file.
            Assert.Null(file.InstalledProduct);

            var other = Guid.NewGuid();
            RegisterUninstallKey(other.ToString("B"));
            // The download still carries the first id, so a record for another id is refused
            // before anything runs; Runs keeps its single entry.
            var error = Assert.Throws<Exception>(() => windows.UninstallDotNetFile(BundleFile(other), client));
            Assert.Contains("different build", error.Message);
            Assert.Single(windows.Runs);
        }

        [Fact]
        public void DotNetInstallerExitCodes_GiveTheirOutcomes()
        {
            var msi = System.IO.File.ReadAllBytes(DataFile("runtime.msi"));
            var client = Answering(r => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(msi) });
            // Runs one install with a forced exit code and returns the file together with any
            // exception, so each code's outcome can be asserted.
            ProductFile Installing(int exitCode, out Exception error)
            {
                var file = new ProductFile { Name = "runtime.msi", Url = "https://repository.example/runtime.msi", Hash = "h" + exitCode };
                error = Record.Exception(() => new WindowsStandIn(Session, (f, a) => exitCode).InstallDotNetFile(file, client: client));
                return file;
            }

            // 3010 succeeds but asks for a restart.
            var restart = Installing(3010, out var none);
            Assert.Null(none);
            Assert.Equal(true, restart.Flags["RebootRequired"]);
            Assert.Equal(true, restart.Flags["IsInstalled"]);

            // 1602 is a user cancel: it raises an error, and IsInstalled stays unset.
            var cancelled = Installing(1602, out var cancel);
            Assert.Contains("was cancelled", cancel.Message);
            Assert.Null(cancelled.Flags["IsInstalled"]);

            // 1618 means another install holds the Windows Installer.
            Installing(1618, out var busy);
            Assert.Contains("Another installation is in progress", busy.Message);
        }

        [Fact]
        public void UninstallWindow_KeepClosesAndUninstallRemovesEverythingAndReleasesTheRegistration()
        {
            // With nothing recorded, the uninstall action succeeds and leaves no window open.
            Assert.Equal(WixToolset.Dtf.WindowsInstaller.ActionResult.Success, Actions.UninstallInternal(Session));
            Assert.Empty(Application.OpenForms);

            var folder = Directory.CreateDirectory(Path.Combine(Temp, "php-8.3.1")).FullName;
            // One PHP folder is recorded plus a stored token, both of which a full uninstall must
            // clear.
            Utils.AddRegistryValue(Key, "InstalledProducts", "abc123/" + folder);
            Utils.AddRegistryValue(Key, "Token", Token);
            // Runs the uninstall action and clicks the given button once its options screen shows.
            WixToolset.Dtf.WindowsInstaller.ActionResult Choose(string button)
            {
                var result = WixToolset.Dtf.WindowsInstaller.ActionResult.Failure;
                var clicked = false;
                // The timer passes every open form to this filter. The filter returns false, so it
                // never closes the wizard itself.
                Ui.Run(() => Ui.ClosingMessageBoxes(() => result = Actions.UninstallInternal(Session), form =>
                {
                    // Clicked after the timer's tick, which can't tick again while it runs
                    if ((form as FormInstaller)?.CurrentControl is ControlUninstallOptions options && !clicked)
                        clicked = options.BeginInvoke(new Action(() => Ui.Click(options, button))) != null;
                    return false;
                }));
                return result;
            }

            // Keep ends in success and leaves the folder in place.
            Assert.Equal(WixToolset.Dtf.WindowsInstaller.ActionResult.Success, Choose("buttonKeep"));
            Assert.True(Directory.Exists(folder));

            Assert.Equal(WixToolset.Dtf.WindowsInstaller.ActionResult.Success, Choose("buttonUninstall"));
            Assert.False(Directory.Exists(folder));
            Assert.Empty(Products.GetInstalledProducts());
            // The token value is emptied rather than deleted.
            Assert.Equal("", Read("Token"));
        }
    }
}
