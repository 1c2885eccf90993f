using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace PrinoDor.Installer.Lib
{
    /// <summary>
    /// Records are stored as "hash/folder" lines joined by '\n' in one registry value, either per
    /// user or per machine.
    /// </summary>
    public static class Products
    {
        /// <summary>hashes this process has read from or written to InstalledProducts in the registry, kept per user/machine mode</summary>
        private static readonly Dictionary<bool, HashSet<string>> knownRecordHashes =
            new Dictionary<bool, HashSet<string>>();

        /// <summary>
        /// Creates one set per mode on first use. The dictionary lock only guards this lookup, so
        /// callers must lock the returned set themselves.
        /// </summary>
        private static HashSet<string> KnownRecords(bool isUser)
        {
            lock (knownRecordHashes)
            {
                HashSet<string> hashes;
                if (!knownRecordHashes.TryGetValue(isUser, out hashes))
                    knownRecordHashes[isUser] = hashes = new HashSet<string>();
                return hashes;
            }
        }

        private static string HashOf(string line)
        {
            // Takes the text before the first '/'. A line with no '/' returns unchanged.
            return line.Split('/')[0];
        }

        public static IList<InstalledProduct> GetInstalledProducts(
            bool isUser = false,
            Func<DotNetRecord, bool> isDotNetInstalled = null)
        {
            isDotNetInstalled = isDotNetInstalled ?? DotNetRegistration.IsInstalled;
            var products = Utils.GetRegistryValue("SOFTWARE\\PrinoDor\\Installer", "InstalledProducts", isUser);
            var result = new List<InstalledProduct>();
            if (string.IsNullOrEmpty(products))
                return result;

            // Every hash read here becomes known, even when its product is filtered out below. A
            // later SaveInstalledProducts therefore drops such lines unless they are passed back
            // in.
            var known = KnownRecords(isUser);
            var lines = products.Split('\n');
            foreach (var line in lines)
            {
                var lineSplit = line.Split(new[] { '/' }, 2);
                // Lines without a '/' are skipped. The folder is everything after the first '/'.
                if (lineSplit.Length >= 2)
                {
                    lock (known)
                        known.Add(lineSplit[0]);

                    var installedProduct = new InstalledProduct { Hash = lineSplit[0], Folder = lineSplit[1] };
                    var record = DotNetRecord.Parse(installedProduct.Folder)
                                 ?? FromKeptInstaller(installedProduct.Folder);
                    if (record != null)
                    {
                        // canonicalize the folder
                        installedProduct.Folder = record.ToString();
                        // For a dotnet record, only the callback decides whether it is listed.
                        // Whether the folder exists does not matter.
                        if (isDotNetInstalled(record))
                            result.Add(installedProduct);
                    }
                    else if (Directory.Exists(installedProduct.Folder) || IsKeptInstallerPath(installedProduct.Folder))
                        result.Add(installedProduct);
                }
            }
            return result;
        }

        /// <summary>
        /// decodes a kept installer path (.exe or .msi) into a dotnet record,
        /// asking the installer for its id; null for every other folder format
        /// </summary>
        private static DotNetRecord FromKeptInstaller(string path)
        {
            // Returns null when the file is absent or ReadId returns null.
            if (!IsKeptInstallerPath(path) || !File.Exists(path))
                return null;
            var isMsi = path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
            var id = DotNetRegistration.ReadId(path, isMsi);
            if (id == null)
                return null;
            return new DotNetRecord { IsMsi = isMsi, Id = id, FileName = Path.GetFileName(path) };
        }

        private static bool IsKeptInstallerPath(string path)
        {
            return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                   || path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the given products and keeps the registry lines whose hash this process has never seen, so entries another
        /// process added in the meantime are not lost. Lines with a hash already known here that is missing from the list are dropped.
        /// </summary>
        public static IList<InstalledProduct> SaveInstalledProducts(IList<InstalledProduct> products, bool isUser = false)
        {
            var known = KnownRecords(isUser);
            var newEntries = products.Select(p => $"{p.Hash}/{p.Folder}").ToList();
            var newHashes = new HashSet<string>(products.Select(p => p.Hash));
            // Reading, merging, writing and marking as known happen under one lock, so two saves
            // in this process cannot drop each other's lines.
            lock (known)
            {
                var current = Utils.GetRegistryValue("SOFTWARE\\PrinoDor\\Installer", "InstalledProducts", isUser) ?? string.Empty;
                foreach (var entry in current.Split('\n'))
                {
                    // Example: the registry holds "a/x\nb/y" and products is [a/z]. If b is known
                    // here, the value becomes "a/z". If b is unknown, it becomes "a/z\nb/y". A
                    // line whose hash is in the list is always replaced by the new entry.
                    if (entry.Contains("/") && !newHashes.Contains(HashOf(entry)) && !known.Contains(HashOf(entry)))
                        newEntries.Add(entry.Trim());
                }
                Utils.AddRegistryValue("SOFTWARE\\PrinoDor\\Installer", "InstalledProducts", String.Join("\n", newEntries), isUser);
                known.UnionWith(newHashes);
            }
            // Returns the same list that was passed in.
            return products;
        }

        /// <summary>
        /// Detects the installed products of unknown origin. 
        /// </summary>
        public static IList<InstalledUnknownProduct> GetInstalledUnknownProducts(bool isUser = false)
        {
            return Checker.SearchPhpInstallations(isUser);
        }

        public static IList<Product> Convert(IList<InstalledProduct> installedProducts)
        {
            var result = new List<Product>();
            foreach (var installedProduct in installedProducts)
            {
                // the file name of a dotnet record; falls back to the last
                // path segment for other folders
                var name = DotNetRecord.Parse(installedProduct.Folder)?.FileName
                           ?? Path.GetFileName(installedProduct.Folder);
                // Each record becomes one product with the hash as its name, a fixed version
                // "1.0", and one file with an empty URL.
                var product = new Product
                {
                    Name = installedProduct.Hash,
                    Versions = new List<ProductVersion>
                    {
                        new ProductVersion
                        {
                            Version = "1.0",
                            SubVersions = new List<ProductSubVersion>
                            {
                                new ProductSubVersion
                                {
                                    Files = new List<ProductFile>
                                    {
                                        new ProductFile
                                        {
                                            Name = name,
                                            Url = "",
                                            Hash = installedProduct.Hash,
                                            InstalledProduct = installedProduct,
                                            Flags = new CustomDictionary<string, object>()
                                        }
                                    }
                                }
                            }
                        }
                    }
                };
                result.Add(product);
            }
            return result;
        }
    }
}
