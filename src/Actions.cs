/*
 * Provides the installer's entry points: a WiX custom action that opens the installer window, and
 * the uninstall routines a bundle runs when it is removed. UninstallProductsForBundle picks one of
 * three paths. It keeps the products when another bundle registration exists, runs the interactive
 * window through UninstallInternal, or removes products without UI through
 * UninstallProductsSilently. Results become process exit codes, 0 for success and 1603 for
 * failure, and exceptions are logged and mapped to 1603 instead of being thrown to the caller.
 */
using System;
using System.Linq;
using System.Net.Http;
using PrinoDor.Installer.Lib;
using PrinoDor.Installer.UI;
using WixToolset.Dtf.WindowsInstaller;

namespace PrinoDor.Installer {
    public class Actions {
        /// <summary>
        /// The two constants ending in '=' are prefixes, with the value written straight after the
        /// sign.
        /// </summary>
        public const string UninstallProductsArgument = "--uninstall-products";
        public const string BundleInstallArgument = "--bundle-install";
        public const string UiLevelArgument = "--ui-level=";
        public const string ProductsArgument = "--products=";

        [CustomAction]
        public static ActionResult Install(Session session) {
            // Success is returned whatever happens in the window, because no result is read back
            // from the form.
            new FormInstaller(session.ConvertToPrinoDor()).ShowDialogThreadSafe();
            return ActionResult.Success;
        }

        public static int UninstallProductsForBundle(ISession session, string bundleKey, bool interactive,
            bool uninstallProducts)
        {
            try
            {
                // This check runs before anything else, so an upgrade keeps the products even when
                // uninstallProducts is true.
                if (BundleRegistration.IsAnotherBundleRegistered(bundleKey, "PrinoDor Installer"))
                {
                    session.Log("Another PrinoDor Installer is installed (an upgrade); the products are kept.");
                    return 0;
                }

                if (interactive)
                {
                    // isUser is false here, and a Failure from the window maps to exit code 1603.
                    var result = UninstallInternal(session, false);
                    return result == ActionResult.Success ? 0 : 1603;
                }

                return UninstallProductsSilently(session, uninstallProducts);
            }
            catch (Exception ex)
            {
                // Any exception from the three paths ends here, so the caller always gets an exit
                // code rather than an exception.
                session.Log("Uninstall failed: " + Utils.ExpandToMessage(ex));
                return 1603;
            }
        }

        // Removes the installed products without any UI. With uninstallProducts=false
        // the products are kept.
        private static int UninstallProductsSilently(ISession session, bool uninstallProducts)
        {
            var uninstalledProducts = Products.GetInstalledProducts();
            if (uninstalledProducts.Count == 0)
            {
                session.Log("No installed products found.");
                return 0;
            }

            if (!uninstallProducts)
            {
                session.Log(string.Format(
                    "Silent removal: {0} installed products are kept (pass UninstallProducts=1 to the bundle to uninstall them).",
                    uninstalledProducts.Count));
                return 0;
            }

            session.Log(
                string.Format("Silent removal: uninstalling {0} installed products (UninstallProducts=1)",
                    uninstalledProducts.Count));

            // Install gets an empty unknown-products list, default options and a fixed root
            // folder. Its progress callback only logs the message and ignores step and max.
            var installer = new Lib.Installer(session);
            var products = Products.Convert(uninstalledProducts);
            installer.MarkInstalledProducts(products);
            installer.MarkInstallFiles(products, false, true);
            try
            {
                installer.Install(products, new System.Collections.Generic.List<InstalledUnknownProduct>(),
                    new InstallationOptions(), @"C:\Program Files",
                    (message, step, max) => session.Log(message));
            }
            finally
            {
                // Saving in finally records the products' state even when Install throws. The
                // exception then reaches UninstallProductsForBundle's catch, which returns 1603.
                installer.SaveInstalledProducts(products);
            }

            // Reached only when Install completed without throwing.
            Registration.ReleaseStored(session, false);
            session.Log("Uninstall products completed");
            return 0;
        }

        /// <summary>
        /// When nothing is installed this returns Success without showing any window. Otherwise the
        /// outcome comes from the form's UninstallViewResult after the dialog closes.
        /// </summary>
        public static ActionResult UninstallInternal(ISession session, bool isUser = false) {
            try {
                var uninstalledProducts = Products.GetInstalledProducts(isUser);
                if (uninstalledProducts.Count == 0) {
                    session.Log("No installed products found.");
                    return ActionResult.Success;
                }

                session.Log("Uninstalling products...");
                var form = new FormInstaller(session, new System.Collections.Generic.List<Product>(),
                    new System.Collections.Generic.List<InstalledUnknownProduct>(),
                    null,
                    true // is uninstall
                );
                // TopMost is set and cleared at once, so the dialog comes to the front when shown
                // but does not stay above other windows.
                form.Shown += (sender, e) => {
                    form.TopMost = true;
                    form.Activate();
                    form.TopMost = false;
                };
                form.ShowDialog();
                form.Dispose();
                session.Log(@"Uninstall result: " + form.UninstallViewResult);
                return form.UninstallViewResult ? ActionResult.Success : ActionResult.Failure;
            }
            catch (Exception ex) {
                session.Log("Uninstall failed: " + Utils.ExpandToMessage(ex));
                return ActionResult.Failure;
            }
        }
    }
}
