using System.Collections.Generic;

namespace PrinoDor.Installer.Lib
{
    /// <summary>
    /// One product family of the repository (PHP or .NET), as the repository sends it in JSON.
    /// </summary>
    public class Product
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public List<ProductVersion> Versions { get; set; } = new List<ProductVersion>();
    }

    public class ProductVersion
    {
        public string Version { get; set; }
        public List<ProductSubVersion> SubVersions { get; set; } = new List<ProductSubVersion>();
    }

    public class ProductSubVersion
    {
        public string Version { get; set; }
        public List<ProductFile> Files { get; set; } = new List<ProductFile>();
    }

    public class ProductFile
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string Hash { get; set; }
        public string RelativePath { get; set; }
        public InstalledProduct InstalledProduct { get; set; }
        /// <summary>The screens' and the installer's state for this file, such as IsChecked.</summary>
        public CustomDictionary<string, object> Flags { get; set; } = new CustomDictionary<string, object>();
    }

    /// <summary>
    /// A dictionary whose indexer gives the default value for a missing key.
    /// </summary>
    public class CustomDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public new TValue this[TKey key]
        {
            get { return TryGetValue(key, out var value) ? value : default(TValue); }
            set { base[key] = value; }
        }
    }

    /// <summary>
    /// A product this installer installed: the hash of its file and where it went.
    /// </summary>
    public class InstalledProduct
    {
        public string Hash { get; set; }
        public string Folder { get; set; }
    }

    /// <summary>
    /// A PHP installed from elsewhere, found on the Path.
    /// </summary>
    public class InstalledUnknownProduct
    {
        public string Folder { get; set; }
    }

    public class InstallationOptions
    {
        public InstallationType InstallationOption { get; set; }
        /// <summary>Starts as the Alongside choice, for installs where no options screen is shown.</summary>
        public EnvOptions EnvOptions { get; set; } = new EnvOptions { Append = true, Edit = true, ClearAll = false };
        public bool InstallReplace => InstallationOption == InstallationType.Replace;
    }

    /// <summary>
    /// How the Path is changed: Edit allows any change, Append adds the installed folder, ClearAll
    /// first removes every PHP folder.
    /// </summary>
    public class EnvOptions
    {
        public bool Append { get; set; }
        public bool Edit { get; set; }
        public bool ClearAll { get; set; }
    }
}
