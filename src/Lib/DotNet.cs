using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using OpenMcdf;

namespace PrinoDor.Installer.Lib
{
    /// <summary>
    /// A .NET installer (an .msi or a Burn bundle .exe) and its id, kept as the product's folder
    /// text in the installed-products record.
    /// </summary>
    public class DotNetRecord
    {
        public bool IsMsi { get; set; }
        public string Id { get; set; }
        public string FileName { get; set; }

        /// <summary>dotnet|msi|{ID}|FileName or dotnet|exe|{ID}|FileName: no '/' and no line break</summary>
        public override string ToString()
        {
            return "dotnet|" + (IsMsi ? "msi" : "exe") + "|" + Id + "|" + FileName;
        }

        /// <summary>null for any text that ToString did not write</summary>
        public static DotNetRecord Parse(string text)
        {
            if (text == null)
                return null;
            var parts = text.Split('|');
            if (parts.Length != 4 || parts[0] != "dotnet" || (parts[1] != "msi" && parts[1] != "exe")
                || parts[2].Length == 0)
                return null;
            return new DotNetRecord { IsMsi = parts[1] == "msi", Id = parts[2], FileName = parts[3] };
        }
    }

    public static class DotNetRegistration
    {
        private static readonly byte[] CompoundFileSignature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        private const string StreamNameSymbols = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz._";

        private const uint BurnMagic = 0x00F14300;

        /// <summary>
        /// The ProductCode of an .msi, or the bundle id of a Burn .exe as {GUID}; null when the file
        /// has none.
        /// </summary>
        public static string ReadId(string path, bool isMsi)
        {
            return isMsi ? ReadProductCode(path) : ReadBundleId(path);
        }

        /// <summary>true when Windows lists the record's id under an Uninstall key</summary>
        public static bool IsInstalled(DotNetRecord record)
        {
            foreach (var parent in OpenUninstallParents())
            {
                using (parent)
                using (var key = parent?.OpenSubKey(record.Id))
                {
                    if (key != null)
                        return true;
                }
            }
            return false;
        }

        /// <summary>the cached bundle .exe Windows keeps for a bundle id, when it still exists</summary>
        public static string FindBundleCachePath(string bundleId)
        {
            foreach (var parent in OpenUninstallParents())
            {
                using (parent)
                using (var key = parent?.OpenSubKey(bundleId))
                {
                    var path = key?.GetValue("BundleCachePath") as string;
                    if (path != null && File.Exists(path))
                        return path;
                }
            }
            return null;
        }

        /// <summary>
        /// Opens the machine, 32-bit machine and user Uninstall keys read-only, one at a time; a
        /// missing one is null. The caller disposes each.
        /// </summary>
        internal static IEnumerable<RegistryKey> OpenUninstallParents()
        {
            const string uninstall = @"Microsoft\Windows\CurrentVersion\Uninstall";
            yield return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + uninstall);
            yield return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\" + uninstall);
            yield return Registry.CurrentUser.OpenSubKey(@"SOFTWARE\" + uninstall);
        }

        private static string ReadProductCode(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (!reader.ReadBytes(8).SequenceEqual(CompoundFileSignature))
                    return null;
            }
            try
            {
                using (var root = RootStorage.OpenRead(path))
                {
                    var pool = ReadTableStream(root, "_StringPool");
                    var data = ReadTableStream(root, "_StringData");
                    var table = ReadTableStream(root, "Property");
                    if (pool == null || data == null || table == null || pool.Length < 4)
                        return null;
                    var strings = ReadStrings(pool, data);
                    // Bit 31 of the code page means string references are 3 bytes wide
                    var width = (BitConverter.ToUInt32(pool, 0) & 0x80000000) != 0 ? 3 : 2;
                    // Columns are stored one after the other: all Property references, then all Values
                    var rows = table.Length / (2 * width);
                    for (var row = 0; row < rows; row++)
                    {
                        if (StringAt(strings, table, row * width, width) == "ProductCode")
                            return StringAt(strings, table, (rows + row) * width, width);
                    }
                    return null;
                }
            }
            catch (Exception e) when (e is OpenMcdf.FileFormatException || e is EndOfStreamException
                || e is ArgumentOutOfRangeException)
            {
                // What OpenMcdf throws for a truncated or damaged compound file
                return null;
            }
        }

        /// <summary>a table's stream bytes, by its uncompressed name; null when absent</summary>
        private static byte[] ReadTableStream(RootStorage root, string name)
        {
            var streamName = new StringBuilder("\u4840");
            for (var i = 0; i < name.Length; i += 2)
            {
                var a = StreamNameSymbols.IndexOf(name[i]);
                if (i + 1 < name.Length)
                    streamName.Append((char)(0x3800 + a + (StreamNameSymbols.IndexOf(name[i + 1]) << 6)));
                else
                    streamName.Append((char)(0x4800 + a));
            }
            CfbStream stream;
            if (!root.TryOpenStream(streamName.ToString(), out stream))
                return null;
            using (stream)
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>the string table indexed by string id; id 0 is the null string</summary>
        private static List<string> ReadStrings(byte[] pool, byte[] data)
        {
            var strings = new List<string> { null };
            var offset = 0;
            for (var i = 4; i + 4 <= pool.Length; i += 4)
            {
                int length = BitConverter.ToUInt16(pool, i);
                if (length == 0 && BitConverter.ToUInt16(pool, i + 2) != 0 && i + 8 <= pool.Length)
                {
                    // A string over 64K: the next entry holds the low and high words of its length
                    i += 4;
                    length = BitConverter.ToInt32(pool, i);
                }
                if (length < 0 || length > data.Length - offset)
                    break;
                strings.Add(Encoding.UTF8.GetString(data, offset, length));
                offset += length;
            }
            return strings;
        }

        private static string StringAt(List<string> strings, byte[] table, int position, int width)
        {
            var id = table[position] | (table[position + 1] << 8) | (width == 3 ? table[position + 2] << 16 : 0);
            return id < strings.Count ? strings[id] : null;
        }

        private static string ReadBundleId(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                var stream = reader.BaseStream;
                if (stream.Length < 0x40 || reader.ReadUInt16() != 0x5A4D)
                    return null;
                stream.Position = 0x3C;
                long peHeader = reader.ReadUInt32();
                if (peHeader + 24 > stream.Length)
                    return null;
                stream.Position = peHeader + 6;
                int sectionCount = reader.ReadUInt16();
                stream.Position = peHeader + 20;
                var sections = peHeader + 24 + reader.ReadUInt16();
                for (var i = 0; i < sectionCount; i++)
                {
                    var section = sections + i * 40;
                    if (section + 40 > stream.Length)
                        return null;
                    stream.Position = section;
                    if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != ".wixburn")
                        continue;
                    stream.Position = section + 20;
                    long data = reader.ReadUInt32();
                    if (data + 24 > stream.Length)
                        return null;
                    stream.Position = data;
                    if (reader.ReadUInt32() != BurnMagic)
                        return null;
                    reader.ReadUInt32(); // version
                    return new Guid(reader.ReadBytes(16)).ToString("B").ToUpperInvariant();
                }
                return null;
            }
        }
    }

    public static class BundleRegistration
    {
        /// <summary>
        /// true when an Uninstall key other than bundleKey names a cached bundle with this display
        /// name, i.e. another version of the bundle is still registered
        /// </summary>
        public static bool IsAnotherBundleRegistered(string bundleKey, string displayName)
        {
            foreach (var parent in DotNetRegistration.OpenUninstallParents())
            {
                using (parent)
                {
                    if (parent == null)
                        continue;
                    foreach (var name in parent.GetSubKeyNames())
                    {
                        // Mono's registry lower-cases key names
                        if (string.Equals(name, bundleKey, StringComparison.OrdinalIgnoreCase))
                            continue;
                        using (var key = parent.OpenSubKey(name))
                        {
                            if (key != null && key.GetValue("DisplayName") as string == displayName
                                && !string.IsNullOrEmpty(key.GetValue("BundleCachePath") as string))
                                return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
