using System;
using System.Linq;
using System.Windows.Forms;
using PrinoDor.Installer.Lib;
using PrinoDor.Installer.UI;

namespace PrinoDor.Installer
{
    public static class Program
    {
        /// <summary>
        /// --uninstall-products KEY [--ui-level=N] [--products=1] removes the products for the bundle
        /// KEY and returns its exit code; otherwise (--bundle-install, or no switch) the wizard opens.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            var session = new PrinoDorGuiSession();
            var index = Array.IndexOf(args, Actions.UninstallProductsArgument);
            if (index >= 0)
            {
                // 5 is the Windows Installer full UI level, the only one that shows a window.
                return Actions.UninstallProductsForBundle(session, args.ElementAtOrDefault(index + 1),
                    args.Contains(Actions.UiLevelArgument + "5"), args.Contains(Actions.ProductsArgument + "1"));
            }
            Application.Run(new FormInstaller(session));
            return 0;
        }
    }
}
