/*
 * Installs and removes downloadable .NET and PHP packages on Windows, and records which ones are
 * installed. Product lists come from a repository URL, which may be overridden in the registry.
 * Each file in the list carries a Flags dictionary: MarkInstalledProducts sets IsInstalled and
 * IsChecked, MarkInstallFiles turns those into MustInstall and MustUninstall, and Install acts on
 * them. .NET files (.exe or .msi) are run as real Windows installers; PHP .zip archives are
 * unpacked into a folder that can be added to PATH. SaveInstalledProducts then stores each
 * installed file's InstalledProduct.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;

namespace PrinoDor.Installer.Lib
{
    public class Installer
    {
        /// <summary>
        /// Session used for logging and for the token that every repository URL carries.
        /// </summary>
        ISession _session;

        public Installer(ISession session)
        {
            _session = session;
        }

        /// <summary>
        /// Returns the repository URL for a product. A RepositoryUrl registry value overrides
        /// defaultUrl: it is trimmed of whitespace and trailing slashes, and the product name is
        /// appended, so a value of "repo/ " becomes "repo/php".
        /// </summary>
        private string ProductsUrl(string defaultUrl, string product)
        {
            // Reads RepositoryUrl from HKCU when isUser is true and from HKLM otherwise. Any
            // exception, such as a missing key, becomes null so that the caller falls back.
            string registryUrl(bool isUser)
            {
                try
                {
                    return Utils.GetRegistryValue(@"SOFTWARE\PrinoDor\Installer", "RepositoryUrl", isUser);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            // The per-user value wins over the machine-wide one; a blank value counts as unset.
            var repository = registryUrl(true);
            if (string.IsNullOrWhiteSpace(repository))
            {
                // Done by MSI, needs to read from both HKCU and HKLM
                repository = registryUrl(false);
            }
            if (string.IsNullOrWhiteSpace(repository))
            {
                // The default is returned untouched, so it does not get the product suffix that a
                // registry value gets.
                return defaultUrl;
            }
            _session.Log($"Using repository {repository} from the RepositoryUrl registry value");
            return $"{repository.Trim().TrimEnd('/')}/{product}";
        }

        public virtual Product GetDotNetProducts(HttpClient client = null)
        {
            var token = _session.GetToken();
            // The URL is the repository base, then the session token, then a trailing slash.
            // TrimEnd stops a base that already ends in '/' from producing a double slash.
            var url = $"{ProductsUrl("https://windows.prinodor.com/dotnet", "dotnet").TrimEnd('/')}/{token}/";
            // Only the value from Utils.UrlOrigin is logged, not the full URL, which contains the
            // token.
            _session.Log($"Getting .NET products from: {Utils.UrlOrigin(url)}");
            return Net.GetDotNetProducts(url, client);
        }

        public virtual Product GetPhpProducts(HttpClient client = null)
        {

            var token = _session.GetToken();
            // Built the same way as the .NET URL, with the PHP default and the "php" suffix.
            var url = $"{ProductsUrl("https://windows.prinodor.com/php", "php").TrimEnd('/')}/{token}/";
            _session.Log($"Getting PHP products from: {Utils.UrlOrigin(url)}");
            return Net.GetPhpProducts(url, client);
        }

        /// <summary>
        /// Matches installed products to list files by hash only. A file with the same hash as an
        /// installed entry gets that entry, and both IsInstalled and IsChecked are set, so an
        /// installed file starts out selected. Every file with that hash is marked, not just the
        /// first one. Installed entries that match no file are left out here.
        /// </summary>
        public virtual void MarkInstalledProducts(IList<Product> products, bool isUser = false, HttpClient client = null)
        {
            var installedProducts = Products.GetInstalledProducts(isUser);
            foreach (InstalledProduct installedProduct in installedProducts)
            {
                ForEachFile(products, file =>
                {
                    if (file.Hash == installedProduct.Hash)
                    {
                        file.InstalledProduct = installedProduct;
                        file.Flags["IsInstalled"] = true;
                        file.Flags["IsChecked"] = true;
                    }
                });
            }
        }


        /// <summary>
        /// Counts produced by the MarkInstallFiles overloads. They are used for reporting; Install
        /// does its own counting from the flags.
        /// </summary>
        public struct MarkResult
        {
            public int MustInstallCount { get; set; }
            public int MustUninstallCount { get; set; }
            public int InstalledCount { get; set; }
        }

        /// <summary>
        /// Turns each file's selection into actions. Checked and not installed sets MustInstall.
        /// Installed and not checked sets MustUninstall. Checked and installed sets neither, but
        /// still counts in InstalledCount. Both action flags are always written, true or false, so
        /// flags from an earlier pass never linger.
        /// </summary>
        public virtual MarkResult MarkInstallFiles(IList<Product> products)
        {
            var res = new MarkResult
            {
                InstalledCount = 0,
                MustInstallCount = 0,
                MustUninstallCount = 0
            };

            // The lambda changes the captured struct res itself, not a copy, so the increments
            // survive after ForEachFile returns.
            ForEachFile(products, file =>
            {
                bool isChecked = false;
                // A null flag counts as false.
                if (file.Flags["IsChecked"] != null)
                {
                    isChecked = Convert.ToBoolean(file.Flags["IsChecked"]);
                }

                bool isInstalled = false;
                if (file.Flags["IsInstalled"] != null)
                {
                    isInstalled = Convert.ToBoolean(file.Flags["IsInstalled"]);
                    if (isInstalled)
                        res.InstalledCount++;
                }

                if (isChecked && !isInstalled)
                {
                    file.Flags["MustInstall"] = true;
                    res.MustInstallCount++;
                }
                else
                {
                    file.Flags["MustInstall"] = false;
                }

                if (!isChecked && isInstalled)
                {
                    file.Flags["MustUninstall"] = true;
                    res.MustUninstallCount++;
                }
                else
                {
                    file.Flags["MustUninstall"] = false;
                }
            });

            return res;
        }

        /// <summary>
        /// Forces the same MustInstall and MustUninstall values onto every file, whatever its
        /// checked or installed state. Each count then equals either the number of files or zero.
        /// InstalledCount is always zero.
        /// </summary>
        public virtual MarkResult MarkInstallFiles(IList<Product> products, bool mustInstall, bool mustUninstall)
        {
            var res = new MarkResult
            {
                InstalledCount = 0,
                MustInstallCount = 0,
                MustUninstallCount = 0
            };

            ForEachFile(products, file =>
            {
                if (mustInstall)
                {
                    file.Flags["MustInstall"] = true;
                    res.MustInstallCount++;
                }
                else
                {
                    file.Flags["MustInstall"] = false;
                }

                if (mustUninstall)
                {
                    file.Flags["MustUninstall"] = true;
                    res.MustUninstallCount++;
                }
                else
                {
                    file.Flags["MustUninstall"] = false;
                }
            });

            return res;
        }

        /// <summary>
        /// Carries out the marked actions in a fixed order. First it optionally removes unknown
        /// folders and other installed products (options.InstallReplace), then it uninstalls the
        /// MustUninstall files, and last it installs the MustInstall files. So a folder or PATH
        /// entry is freed before a new package is placed. progress gets a message, the number of
        /// steps done so far and the total number of steps.
        /// </summary>
        public virtual void Install(IList<Product> products,
            IList<InstalledUnknownProduct> unknownInstalledProducts, InstallationOptions options, string destination,
            Action<string, int, int> progress = null, bool isUser = false)
        {

            // Files that have no MustInstall key are not counted, so an unmarked list gives a
            // total of zero.
            int mustInstallCount = 0;
            ForEachFile(products, f =>
            {
                if (f.Flags.ContainsKey("MustInstall"))
                {
                    bool mustInstall = Convert.ToBoolean(f.Flags["MustInstall"]);
                    if (mustInstall)
                    {
                        mustInstallCount++;
                    }
                }
            });

            int mustUninstallCount = 0;
            ForEachFile(products, f =>
            {
                if (f.Flags.ContainsKey("MustUninstall"))
                {
                    bool mustUninstall = Convert.ToBoolean(f.Flags["MustUninstall"]);
                    if (mustUninstall)
                    {
                        mustUninstallCount++;
                    }
                }
            });


            // The first report uses a total taken only from the flags. The replace branch below
            // adds to it while it runs.
            progress?.Invoke("Starting updates", 0, mustInstallCount + mustUninstallCount);

            // All the progress lambdas below capture this variable, so a message sent during a
            // step shows the count at that moment, not the count when the lambda was made.
            int current = 0;

            // uninstall unkown installed products
            if (options.InstallReplace)
            {
                // Each unknown folder is an extra step that the flags did not count. Increasing
                // mustUninstallCount keeps the total ahead of current, for example 2 marked steps
                // plus 1 folder gives a total of 3.
                foreach (InstalledUnknownProduct unknownInstalledProduct in unknownInstalledProducts)
                {
                    progress?.Invoke($"Uninstalling {unknownInstalledProduct.Folder}", current, mustInstallCount + mustUninstallCount);
                    UninstallFolder(unknownInstalledProduct.Folder, isUser, message =>
                    {
                        progress?.Invoke(message, current, mustInstallCount + mustUninstallCount);
                    });
                    // current marks the step as done; mustUninstallCount grows the total by one,
                    // as above.
                    current++; mustUninstallCount++;
                    progress?.Invoke($"Uninstalled {unknownInstalledProduct.Folder}", current, mustInstallCount + mustUninstallCount);
                }

                // uninstall the known installed products
                ForEachFile(products, file =>
                {
                    // .NET runtimes are installed by their own setup, not unzipped
                    if (!IsDotNetFile(file)
                        && file.Flags.ContainsKey("IsInstalled")
                        && Convert.ToBoolean(file.Flags["IsInstalled"])
                        && file.Flags.ContainsKey("MustUninstall")
                        && !Convert.ToBoolean(file.Flags["MustUninstall"]))
                    {
                        // Files already marked MustUninstall are skipped in this branch, so the
                        // pass below handles them once.
                        progress?.Invoke($"Uninstalling {file.Name}", current, mustInstallCount + mustUninstallCount);
                        UninstallFile(file, options, isUser, message =>
                        {
                            progress?.Invoke(message, current, mustInstallCount + mustUninstallCount);
                        });
                        // As with the unknown folders, this uninstall was not in the first total,
                        // so the total grows with current.
                        current++; mustUninstallCount++;
                        progress?.Invoke($"Uninstalled {file.Name}", current, mustInstallCount + mustUninstallCount);
                    }
                });
            }

            // uninstall the products marked for uninstall
            ForEachFile(products, file =>
            {
                // ContainsKey keeps a file without the flag from being read; a missing key is
                // treated like false.
                if (file.Flags.ContainsKey("MustUninstall"))
                {
                    bool mustUninstall = Convert.ToBoolean(file.Flags["MustUninstall"]);
                    if (mustUninstall)
                    {
                        // UninstallFile does nothing when the file has no InstalledProduct, yet
                        // the step is still counted and reported.
                        progress?.Invoke($"Uninstalling {file.Name}", current, mustInstallCount + mustUninstallCount);
                        UninstallFile(file, options, isUser, message =>
                        {
                            progress?.Invoke(message, current, mustInstallCount + mustUninstallCount);
                        });
                        current++;
                        progress?.Invoke($"Uninstalled {file.Name}", current, mustInstallCount + mustUninstallCount);
                    }
                }
            });

            // install the products marked for install
            ForEachFile(products, file =>
            {
                // Runs after every uninstall in the list, so a replaced version is removed before
                // its successor is installed.
                if (file.Flags.ContainsKey("MustInstall"))
                {
                    bool mustInstall = Convert.ToBoolean(file.Flags["MustInstall"]);
                    if (mustInstall)
                    {
                        // InstallFile reports its own "Installed" message as well, so the line
                        // after it may show a second message for the same file with the updated
                        // count.
                        InstallFile(file, destination, options, isUser, progress: message =>
                        {
                            progress?.Invoke(message, current, mustInstallCount + mustUninstallCount);
                        });
                        current++;
                        progress?.Invoke($"Installed {file.Name}", current, mustInstallCount + mustUninstallCount);
                    }
                }
            });
        }

        /// <summary>
        /// Visits files depth-first in list order, product by product, then version, then
        /// sub-version. Install and the marking methods act on files in exactly this order. Any of
        /// these collections being null raises an exception.
        /// </summary>
        public void ForEachFile(IEnumerable<Product> products, Action<ProductFile> action)
        {
            foreach (Product product in products)
            {
                foreach (ProductVersion version in product.Versions)
                {
                    foreach (ProductSubVersion subVersion in version.SubVersions)
                    {
                        foreach (ProductFile file in subVersion.Files)
                        {
                            action(file);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A .exe or .msi file, compared without regard to case, is treated as a .NET installer. A
        /// file with a null name is never one.
        /// </summary>
        public static bool IsDotNetFile(ProductFile file)
        {
            return file.Name != null
                && (file.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    || IsMsi(file.Name));
        }

        private static bool IsMsi(string fileName)
        {
            return fileName.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
}

        /// <summary>
        /// A folder under the temp path, one per file hash, where .NET installers are downloaded to
        /// and their logs kept. Different files do not share a folder. It is virtual so that a
        /// subclass can place it elsewhere.
        /// </summary>
        protected virtual string DotNetWorkFolder(string hash)
        {
            return Path.Combine(Path.GetTempPath(), "PrinoDor", "DotNet", hash);
        }

        /// <summary>
        /// The ID is the MSI ProductCode or the bundle id, as the error messages below show. An
        /// empty result means the file cannot be tracked.
        /// </summary>
        protected virtual string ReadDotNetId(string installerPath, bool isMsi)
        {
            return DotNetRegistration.ReadId(installerPath, isMsi);
        }

        protected virtual bool IsDotNetInstalled(DotNetRecord record)
        {
            return DotNetRegistration.IsInstalled(record);
        }

        protected virtual string FindBundleCachePath(string bundleId)
        {
            return DotNetRegistration.FindBundleCachePath(bundleId);
        }

        /// <summary>
        /// True when the current Windows identity has the Administrators role in its token.
        /// </summary>
        private static bool IsElevated()
        {
            using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
            {
                return new System.Security.Principal.WindowsPrincipal(identity)
                    .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
        }

        /// The .NET installers run on their own, like any installer a user runs. They are asked for
        /// administrator rights through the usual Windows prompt when that is the case, instead of the
        /// installer refusing to run as a regular user.
        protected virtual int RunProcess(string fileName, string arguments, bool elevate)
        {
            // Arguments go in as a single string, so callers must quote paths themselves, as
            // RunDotNetInstaller does.
            var startInfo = new System.Diagnostics.ProcessStartInfo(fileName, arguments);
            // The "runas" verb asks Windows for administrator rights, and it only applies with
            // UseShellExecute set. That is why this branch uses the shell. A process that is
            // already elevated starts directly and with no window.
            if (elevate && !IsElevated())
            {
                startInfo.UseShellExecute = true;
                startInfo.Verb = "runas";
                startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            }
            else
            {
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
            }
            try
            {
                using (var process = System.Diagnostics.Process.Start(startInfo))
                {
                    // Blocks until the installer ends. The caller then reads the exit code.
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            // The administrator prompt was declined
            catch (System.ComponentModel.Win32Exception exception)
                when (exception.NativeErrorCode == 1223)
            {
                // The declined prompt gets the same code that RunDotNetInstaller reports as a
                // cancelled action, so both reach the user as "cancelled".
                return 1602;
            }
        }

        /// <summary>
        /// Runs one install or uninstall quietly and without a restart, writes a verbose log to
        /// logFolder/&lt;action&gt;.log, and turns the exit code into either success or an
        /// exception. For an MSI, target can be a file path or a ProductCode, since msiexec accepts
        /// both after /i and /x. For a bundle, target is the executable itself.
        /// </summary>
        private void RunDotNetInstaller(ProductFile file, string target, bool isMsi, string action, string logFolder)
        {
            Utils.EnsureDirectoryExists(logFolder);
            var logPath = Path.Combine(logFolder, $"{action}.log");
            int exitCode;
            if (isMsi)
            {
                // action is "install" or "uninstall". Only "install" maps to /i; any other value
                // gives /x.
                var arguments = $"{(action == "install" ? "/i" : "/x")} \"{target}\" /quiet /norestart /l*v \"{logPath}\"";
                _session.Log($"Running msiexec {arguments}");
                // msiexec asks for elevation through RunProcess; a bundle runs without a prompt
                // from here.
                exitCode = RunProcess("msiexec.exe", arguments, true);
            }
            else
            {
                // A bundle gets the action as a switch, for example "/uninstall /quiet /norestart
                // /log ...".
                var arguments = $"/{action} /quiet /norestart /log \"{logPath}\"";
                _session.Log($"Running {target} {arguments}");
                exitCode = RunProcess(target, arguments, false);
            }
            _session.Log($"{file.Name} /{action} exited with {exitCode}");
            switch (exitCode)
            {
                // Only zero and the reboot codes count as success; every other code throws.
                case 0:
                    break;
                case 3010:
                case 1641:
                    // The disk changes are done; Windows finishes the job on reboot, which
                    // happens once at the end of the operation instead of once per component
                    file.Flags["RebootRequired"] = true;
                    break;
                case 1602:
                    // Also reached when the administrator prompt is declined, because RunProcess
                    // maps that case to this code.
                    throw new Exception($"The {action} of {file.Name} was cancelled.");
                case 1618:
                    throw new Exception($"Another installation is in progress. Wait for it to finish, then try again to {action} {file.Name}.");
                case 1625:
                    throw new Exception($"The {action} of {file.Name} needs administrator rights. Run the installer as administrator, or accept the Windows prompt asking for them.");
                default:
                    // The log path is included so that the user can find the installer's own
                    // reason.
                    throw new Exception($"The {action} of {file.Name} failed with exit code {exitCode}. Details are in {logPath}.");
            }
        }

        /// Downloads the .NET installer of a file into its workfolder, so it can be run, or to know
        /// what to uninstall when it is not in the Package Cache anymore
        private string DownloadDotNetInstaller(ProductFile file, HttpClient client, Action<string> progress)
        {
            // The name from the list is joined to the path unchanged, so it becomes the file name
            // in the per-hash work folder.
            var installerPath = Path.Combine(DotNetWorkFolder(file.Hash), file.Name);
            Utils.EnsureDirectoryExists(Path.GetDirectoryName(installerPath));
            progress?.Invoke($"Downloading {file.Name}");
            _session.Log($"Downloading {file.Name} from {Utils.UrlOrigin(file.Url)} to {installerPath}");
            // A failed download throws before the path is returned, so callers never run a partial
            // file they were not given.
            Net.DownloadFile(file.Url, installerPath, client);
            return installerPath;
        }

        /// <summary>
        /// Downloads the installer and reads its ID before running it; a file with no ID is deleted
        /// and rejected, so the product can always be found again at uninstall time. After a
        /// successful install, InstalledProduct.Folder holds the serialized DotNetRecord, not a
        /// folder path.
        /// </summary>
        public virtual void InstallDotNetFile(ProductFile file, bool isUser = false, HttpClient client = null,
            Action<string> progress = null)
        {
            var isMsi = IsMsi(file.Name);
            var installerPath = DownloadDotNetInstaller(file, client, progress);
            var id = ReadDotNetId(installerPath, isMsi);
            if (string.IsNullOrEmpty(id))
            {
                DeleteDownloadedInstaller(installerPath);
                throw new Exception($"{file.Name} is not a .NET installer PrinoDor Installer can track: it has no "
                    + (isMsi ? "ProductCode" : "Burn bundle id") + ".");
            }
            progress?.Invoke($"Installing {file.Name}");
            try
            {
                // The log is written beside the installer in the work folder, and it stays there
                // after the installer is deleted.
                var logFolder = Path.GetDirectoryName(installerPath);
                RunDotNetInstaller(file, installerPath, isMsi, "install", logFolder);
            }
            finally
            {
                // The installer is deleted whether it succeeded or threw.
                // DeleteDownloadedInstaller does not throw on IO errors, so it cannot replace the
                // installer's exception.
                DeleteDownloadedInstaller(installerPath);
            }
            var record = new DotNetRecord { IsMsi = isMsi, Id = id, FileName = file.Name };
            file.Flags["IsInstalled"] = true;
            // record.ToString() is what ResolveDotNetRecord later passes to DotNetRecord.Parse.
            file.InstalledProduct = new InstalledProduct { Hash = file.Hash, Folder = record.ToString() };
            progress?.Invoke($"Installed {file.Name}");
            _session.Log($"Installed {file.Name} as {record} with hash {file.Hash}");
        }

        /// <summary>
        /// Removes a .NET product using its stored record. An MSI is removed by ProductCode, so no
        /// file is needed. A bundle is removed through its cached copy; if that is gone, the
        /// installer is downloaded again, but only used when its bundle id matches. A product that
        /// is no longer installed is only forgotten. In every path that does not throw, the file
        /// ends up no longer installed.
        /// </summary>
        public virtual void UninstallDotNetFile(ProductFile file, HttpClient client = null, Action<string> progress = null)
        {
            var record = ResolveDotNetRecord(file, client, progress);
            var logFolder = DotNetWorkFolder(file.Hash);
            if (!IsDotNetInstalled(record))
            {
                // Uninstalled on its own: still forget it so it is not listed anymore
                _session.Log($"{file.Name} ({record.Id}) is no longer installed; forgetting it");
            }
            else if (record.IsMsi)
            {
                progress?.Invoke($"Uninstalling {file.Name}");
                RunDotNetInstaller(file, record.Id, true, "uninstall", logFolder);
            }
            else
            {
                // A cached copy that is found is used in place and never deleted; only a fresh
                // download is cleaned up below.
                var bundlePath = FindBundleCachePath(record.Id);
                string downloadedPath = null;
                if (bundlePath == null)
                {
                    // With no URL there is no way to get the installer back, so the user is sent
                    // to the Windows app settings.
                    if (string.IsNullOrEmpty(file.Url))
                    {
                        throw new Exception($"Cannot uninstall {file.Name}: Windows no longer has its installer. Remove it in Settings > Apps.");
                    }
                    _session.Log($"No Package Cache copy of {file.Name} ({record.Id}), downloading it again");
                    bundlePath = downloadedPath = DownloadDotNetInstaller(file, client, progress);
                    var bundleId = ReadDotNetId(bundlePath, false);
                    // The ID comparison ignores case. A repository file built differently could
                    // uninstall some other product, so a mismatch is rejected.
                    if (!string.Equals(bundleId, record.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        DeleteDownloadedInstaller(bundlePath);
                        throw new Exception($"Cannot uninstall {file.Name}: the installer in the repository is a different build. Remove it in Settings > Apps.");
                    }
                }
                progress?.Invoke($"Uninstalling {file.Name}");
                try
                {
                    RunDotNetInstaller(file, bundlePath, false, "uninstall", logFolder);
                }
                finally
                {
                    if (downloadedPath != null)
                    {
                        DeleteDownloadedInstaller(downloadedPath);
                    }
                }
            }
            // Reached only after a successful uninstall or a product that is already gone, so the
            // state is cleared only when the product really is absent.
            file.Flags["IsInstalled"] = false;
            file.InstalledProduct = null;
            _session.Log($"Uninstalled {file.Name}");
        }

        /// The record written at install time, or, for products installed before ids were kept,
        /// what the installer itself says
        private DotNetRecord ResolveDotNetRecord(ProductFile file, HttpClient client, Action<string> progress)
        {
            // For current installs this holds a serialized record; for older ones it holds the
            // path of the installer that was used.
            var data = file.InstalledProduct.Folder;
            // Parse returning null is what marks the older format.
            var record = DotNetRecord.Parse(data);
            if (record != null)
            {
                return record;
            }
            // Installed by a version that did not keep the id: ask the local installer, or download it
            var isMsi = IsMsi(data);
            string id = null;
            // The local installer is preferred; the repository is only used when the local one is
            // gone.
            if (File.Exists(data))
            {
                id = ReadDotNetId(data, isMsi);
            }
            else if (!string.IsNullOrEmpty(file.Url))
            {
                var installerPath = DownloadDotNetInstaller(file, client, progress);
                id = ReadDotNetId(installerPath, isMsi);
                DeleteDownloadedInstaller(installerPath);
            }
            if (string.IsNullOrEmpty(id))
            {
                // The message says whether the installer was there but had no ID or was missing
                // entirely.
                var reason = File.Exists(data)
                    ? $"{data} is not a .NET installer PrinoDor Installer can read (no "
                        + (isMsi ? "ProductCode" : "Burn bundle id") + ")"
                    : $"its installer is no longer at {data}";
                throw new Exception($"Cannot uninstall {file.Name}: {reason}. Remove it in Settings > Apps.");
            }
            // The rebuilt record is returned but not written back to file.InstalledProduct here.
            return new DotNetRecord { IsMsi = isMsi, Id = id, FileName = Path.GetFileName(data) };
        }

        /// <summary>
        /// Deletion errors from IO or access rights are logged and ignored, so cleanup never hides
        /// the exception that made the caller give up. Other exception types still pass through.
        /// </summary>
        private void DeleteDownloadedInstaller(string installerPath)
        {
            try
            {
                Utils.DeleteFileIfExists(installerPath);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                _session.Log($"Could not delete {installerPath}, leaving it: {exception.Message}");
            }
        }

        /// <summary>
        /// Installs one file. .NET installers are run; a .zip is downloaded to the temp root,
        /// unpacked into the folder set in the InstallFolder flag (or installFolder), optionally
        /// configured with a php.ini, and optionally added to PATH. Any other file type throws
        /// after the download. On success the file is marked installed, with its unpacked folder as
        /// InstalledProduct.Folder.
        /// </summary>
        public virtual void InstallFile(ProductFile file, string installFolder, InstallationOptions options, bool isUser = false, HttpClient client = null, Action<string> progress = null)
        {
            if (IsDotNetFile(file))
            {
                InstallDotNetFile(file, isUser, client, progress);
                return;
            }
            // A per-file InstallFolder flag overrides the folder that the caller passes.
            string folder = file.Flags.ContainsKey("InstallFolder")
                ? file.Flags["InstallFolder"].ToString()
                : installFolder;
            Utils.EnsureDirectoryExists(folder);
            string target = Path.Combine(Path.GetTempPath(), file.Name);

            progress?.Invoke($"Downloading {file.Name}");
            _session.Log($"Downloading {file.Name} from {Utils.UrlOrigin(file.Url)} to {target}");

            Net.DownloadFile(file.Url, target, client);

            // The comparison is case-sensitive, so a name ending in ".ZIP" is not accepted.
            if (file.Name.EndsWith(".zip"))
            {
                Utils.EnsureDirectoryExists(folder);

                progress?.Invoke($"Extracting {file.Name}");
                _session.Log($"Extracting {file.Name} to {folder}");

                // ExtractZip returns the first folder in the archive. From here on, target means
                // that unpacked folder and not the downloaded file, and it is both the recorded
                // folder and the PATH entry.
                string firstFolder = Utils.ExtractZip(target, folder);
                Utils.DeleteFileIfExists(target);
                target = Path.Combine(folder, firstFolder);

                // A missing IsConfigured flag reads as false, so no php.ini is written.
                bool isConfigured = Convert.ToBoolean(file.Flags["IsConfigured"]);
                if (isConfigured)
                {
                    _session.Log($"Configuring {file.Name} in {target}");
                    if (file.Flags["PhpIniFileUpdated"] != null)
                    {
                        progress?.Invoke("Creating php.ini file");
                        _session.Log($"Creating php.ini file in {target}");

                        string iniPath = Path.Combine(target, "php.ini");
                        // The ini text comes from the PhpIniFileUpdated flag and replaces any
                        // php.ini of that name in the unpacked folder.
                        File.WriteAllText(iniPath, file.Flags["PhpIniFileUpdated"].ToString());
                    }
                }

                if (options.EnvOptions.Edit)
                {
                    progress?.Invoke("Adding to Environment Path");
                    _session.Log($"Adding {target} to Environment Path");

                    // The old php entries are cleared before the new folder is appended, so the
                    // new folder is not removed along with them.
                    if (options.EnvOptions.ClearAll)
                    {
                        Utils.RemoveAllFromEnvPathBoth("php", isUser);
                    }
                    if (options.EnvOptions.Append)
                    {
                        Utils.AddToEnvPath(target, isUser);
                    }
                }
            }
            else
            {
                throw new Exception($"Unsupported file type for installation: {file.Name}");
            }

            file.Flags["IsInstalled"] = true;
            file.InstalledProduct = new InstalledProduct
            {
                Hash = file.Hash,
                Folder = target
            };
            progress?.Invoke($"Installed {file.Name}");
            _session.Log($"Installed {file.Name} to {target} with hash {file.Hash}");
        }

        /// <summary>
        /// Removes one installed file. A file with no InstalledProduct does nothing, and .NET files
        /// go to UninstallDotNetFile. Other files have their folder passed to
        /// Utils.BackupFolderIfExists and, when PATH editing is enabled, removed from PATH. In the
        /// end the file is no longer installed.
        /// </summary>
        public virtual void UninstallFile(ProductFile file, InstallationOptions options, bool isUser = false, Action<string> progress = null)
        {
            if (file.InstalledProduct == null)
            {
                return;
            }
            if (IsDotNetFile(file))
            {
                // No HttpClient is passed, so any download that the .NET uninstall needs uses the
                // default client.
                UninstallDotNetFile(file, progress: progress);
                return;
            }
            progress?.Invoke($"Deleting folder {file.InstalledProduct.Folder}");
            _session.Log($"Deleting folder {file.InstalledProduct.Folder}");

            Utils.BackupFolderIfExists(file.InstalledProduct.Folder);

            progress?.Invoke("Removing from Environment Path");
            _session.Log($"Removing {file.InstalledProduct.Folder} from Environment Path");

            if (options.EnvOptions.Edit)
            {
                Utils.RemoveFromEnvPath(file.InstalledProduct.Folder, isUser);
                // ClearAll also removes every php entry from PATH, not only this folder.
                if (options.EnvOptions.ClearAll)
                {
                    Utils.RemoveAllFromEnvPathBoth("php", isUser);
                }
            }
            file.Flags["IsInstalled"] = false;
            file.InstalledProduct = null;
        }

        /// <summary>
        /// Used for folders found on disk that match no list file. Unlike UninstallFile, it removes
        /// the folder from PATH whatever the environment options are.
        /// </summary>
        public virtual void UninstallFolder(string folder, bool isUser = false, Action<string> progress = null)
        {
            Utils.BackupFolderIfExists(folder);
            _session.Log($"Deleted folder: {folder}");
            Utils.RemoveFromEnvPath(folder, isUser);
        }

        /// <summary>
        /// Collects the InstalledProduct of every file flagged as installed and hands the whole
        /// list to Products.SaveInstalledProducts. A file flagged installed that has no
        /// InstalledProduct is skipped and so is not saved.
        /// </summary>
        public virtual void SaveInstalledProducts(IList<Product> products, bool isUser = false)
        {
            var installedProducts = new List<InstalledProduct>();
            ForEachFile(products, file =>
            {
                if (file.Flags.ContainsKey("IsInstalled")
                    && Convert.ToBoolean(file.Flags["IsInstalled"]))
                {
                    if (file.InstalledProduct != null)
                    {
                        _session.Log($"Saving installed product: {file.InstalledProduct.Hash} at {file.InstalledProduct.Folder}");
                        installedProducts.Add(file.InstalledProduct);
                    }
                }
            });
            _session.Log($"Saving {installedProducts.Count} installed products into registry");
            Products.SaveInstalledProducts(installedProducts, isUser);
        }

        /// <summary>
        /// Reads the ini text and the module list from a PHP archive. The archive is downloaded
        /// into a new random temp folder, the first ini name in the candidate list that
        /// Php.GetPhpIniFile finds is used, and the folder is removed before returning or before
        /// throwing when no ini is found.
        /// </summary>
        public virtual Php.IniFile GetPhpModules(ProductFile productFile, Action<string> progress = null)
        {
            _session.Log($"Downloading product file: {productFile.Name}");
            progress?.Invoke($"Downloading {productFile.Name}");
            // A random folder name keeps repeated or parallel calls from sharing files.
            var tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempPath);
            var productPath = Path.Combine(tempPath, productFile.Name);
            Net.DownloadFile(productFile.Url, productPath);

            _session.Log($"Downloaded product file: {productPath}");
            progress?.Invoke($"Extracting {productFile.Name}");

            // The names are tried in this order, so a real php.ini is preferred over the
            // templates.
            var iniFiles = new string[] { "php.ini", "php.ini-production", "php.ini-development", "php.ini-dist", "php.ini-recommended" };
            var iniFile = Php.GetPhpIniFile(productPath, iniFiles);
            _session.Log($"PHP INI file: {iniFile}");

            if (string.IsNullOrEmpty(iniFile))
            {
                _session.Log($"PHP INI file not found in the archive.");
                Directory.Delete(tempPath, true);
                throw new Exception($"PHP INI file not found in the archive.");
            }

            var modules = Php.GetPhpModulesFromFolder(productPath);
            _session.Log($"Found {modules.Count} PHP modules in the INI file.");
            progress?.Invoke($"Extracted {modules.Count} PHP modules from {productFile.Name}");

            // The ini content has to be read before the temp folder is deleted below, because the
            // ini path is inside it.
            var phpIniFile = new Php.IniFile
            {
                Modules = modules,
                Content = File.ReadAllText(iniFile)
            };
            // The downloaded archive and the ini file extracted beside it are no longer needed.
            Directory.Delete(tempPath, true);
            return phpIniFile;
        }

        /// <summary>
        /// Builds php.ini text from the base content and the chosen modules. InstallFile writes
        /// that text when it is put into the PhpIniFileUpdated flag.
        /// </summary>
        internal string CreatePhpIniFile(string content, List<Php.Module> modules)
        {
            return Php.CreateIniFile(content, modules);
        }
    }
}
