/*
 * Starts the installer in the ways it is launched: Program.Main with its command-line switches,
 * and the Actions custom action. The tests check exit codes and that the wizard opens on the key
 * type screen. The silent removal tests record a PHP folder in the registry, then check whether
 * Main deletes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PrinoDor.Installer.Lib;
using PrinoDor.Installer.UI;
using WixToolset.Dtf.WindowsInstaller;
using Xunit;

namespace PrinoDor.Installer.Tests
{
    /// <summary>Program.Main's switches and the MSI custom action.</summary>
    public class StartTests : TestBase
    {
        /// <summary>
        /// Passed after the uninstall switch as the bundle being removed.
        /// </summary>
        private const string BundleKey = "{0D7A52B6-1B7C-4C1F-8F1E-7A0C3B2E9D11}";

        /// <summary>Closes the wizard once it shows the key type screen, noting that it did.</summary>
        private static Func<Form, bool> KeyTypeShown(Action seen) => form =>
        {
            var wizard = form as FormInstaller;
            // Other forms and screens are left alone; closing at the key type screen lets the
            // blocking call return.
            if (!(wizard?.CurrentControl is ControlKeyType))
                return false;
            seen();
            return true;
        };

        [Fact]
        public void Start_OpensTheWizardOnTheKeyTypeScreen()
        {
            var seen = false;
            var exitCode = -1;
            // Main blocks while the wizard is open, so the timer's filter closes it; an exit code
            // of 0 means it ended without error.
            Ui.Run(() => Ui.ClosingMessageBoxes(() => exitCode = Program.Main(new[] { Actions.BundleInstallArgument }),
                KeyTypeShown(() => seen = true)));
            Assert.True(seen);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void CustomAction_OpensTheWizardForTheInstallersSession()
        {
            var seen = false;
            var result = ActionResult.Failure;
            Ui.Run(() => Ui.ClosingMessageBoxes(() => result = Actions.Install(new Session()), KeyTypeShown(() => seen = true)));
            Assert.True(seen);
            Assert.Equal(ActionResult.Success, result);
        }

        [Fact]
        public void ShowFromAWorkerThread_KeepsTheWindowAnswering()
        {
            var form = new FormBase();
            form.ShowThreadSafe();
            // Past the show's one-second pause
            System.Threading.Thread.Sleep(2000);
            // An empty call queued to the window must run within ten seconds, which shows the
            // window's thread still pumps messages.
            var answered = form.BeginInvoke(new Action(() => { })).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(10));
            if (answered)
                form.Invoke(new Action(form.Close));
            Assert.True(answered);
        }

        private string InstallPhp()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Temp, "php-8.3.1")).FullName;
            // The hash before the slash is arbitrary; the folder after it is what removal deletes.
            Utils.AddRegistryValue(Key, "InstalledProducts", "abc123/" + folder);
            return folder;
        }

        [Fact]
        public void SilentRemoval_KeepsProductsUnlessAskedToRemoveThem()
        {
            var folder = InstallPhp();

            // Without the products switch, recorded products are kept.
            Assert.Equal(0, Program.Main(new[] { Actions.UninstallProductsArgument, BundleKey }));
            Assert.True(Directory.Exists(folder));

            // The products switch with 1 removes them and clears the record.
            Assert.Equal(0, Program.Main(new[] { Actions.UninstallProductsArgument, BundleKey, Actions.ProductsArgument + "1" }));
            Assert.False(Directory.Exists(folder));
            Assert.Empty(Products.GetInstalledProducts());
        }

        [Fact]
        public void SilentRemoval_KeepsProductsWhileAnotherBundleIsRegistered()
        {
            var folder = InstallPhp();
            // Two registrations share one display name: the bundle being removed and another one,
            // which keeps the products in place.
            RegisterUninstallKey(BundleKey, "PrinoDor Installer", "/cache/old.exe");
            RegisterUninstallKey("{5C1B4D1E-0000-4000-8000-000000000001}", "PrinoDor Installer", "/cache/new.exe");

            Assert.Equal(0, Program.Main(new[] { Actions.UninstallProductsArgument, BundleKey, Actions.ProductsArgument + "1" }));
            Assert.True(Directory.Exists(folder));
        }

        [Fact]
        public void SilentRemoval_FailureGives1603()
        {
            // A registered bundle whose installer Windows no longer has cannot be removed
            var record = new DotNetRecord { IsMsi = false, Id = "{9A1B2C3D-0000-4000-8000-000000000002}", FileName = "runtime.exe" };
            RegisterUninstallKey(record.Id);
            // The record stands where a folder would. Main reports the failed removal as 1603,
            // Windows Installer's fatal-error code.
            Utils.AddRegistryValue(Key, "InstalledProducts", "def456/" + record);

            Assert.Equal(1603, Program.Main(new[] { Actions.UninstallProductsArgument, BundleKey, Actions.ProductsArgument + "1" }));
        }
    }
}
