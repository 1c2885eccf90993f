using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrinoDor.Installer.Lib
{
    public static class Checker
    {
        /// <summary>
        /// PHP installed from elsewhere: each folder on the user's and machine's Path that holds php.exe.
        /// </summary>
        public static IList<InstalledUnknownProduct> SearchPhpInstallations(bool isUser)
        {
            return Utils.GetEnvPathBoth(isUser)
                .Where(folder => File.Exists(Path.Combine(folder, "php.exe")))
                .Select(folder => new InstalledUnknownProduct { Folder = folder })
                .ToList();
        }
    }
}
