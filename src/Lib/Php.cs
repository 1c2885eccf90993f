using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrinoDor.Installer.Lib
{
    /// <summary>
    /// Reads a PHP archive's ini file and modules, and writes the modules chosen into php.ini.
    /// </summary>
    public static class Php
    {
        public class IniFile
        {
            public List<Module> Modules { get; set; } = new List<Module>();
            public string Content { get; set; }
        }

        public class Module
        {
            public string Name { get; set; }
            public bool IsEnabled { get; set; }
        }

        // "extension=curl", "extension=php_curl.dll" or "zend_extension=opcache"; a disabled one
        // starts with ';'
        private static readonly Regex ExtensionLine = new Regex(
            @"^\s*(?<off>;)?(?:zend_)?extension\s*=\s*""?(?:php_)?(?<name>[\w-]+?)(?:\.dll)?""?\s*$",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// The first of iniFiles, in that order, that the archive holds, extracted beside the archive;
        /// null when it holds none.
        /// </summary>
        public static string GetPhpIniFile(string archivePath, string[] iniFiles)
        {
            using (var archive = ZipFile.OpenRead(archivePath))
            {
                var entry = iniFiles.Select(name => archive.Entries.FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    .FirstOrDefault(e => e != null);
                if (entry == null)
                    return null;
                var path = Path.Combine(Path.GetDirectoryName(archivePath), entry.Name);
                entry.ExtractToFile(path, true);
                return path;
            }
        }

        /// <summary>
        /// The extensions in the archive's ext folder: php_NAME.dll gives module NAME, not enabled.
        /// </summary>
        public static List<Module> GetPhpModulesFromFolder(string archivePath)
        {
            using (var archive = ZipFile.OpenRead(archivePath))
            {
                return archive.Entries
                    .Select(entry => entry.FullName.Split('/', '\\'))
                    .Where(parts => parts.Length >= 2
                        && parts[parts.Length - 2].Equals("ext", StringComparison.OrdinalIgnoreCase)
                        && Regex.IsMatch(parts[parts.Length - 1], @"^php_.+\.dll$", RegexOptions.IgnoreCase))
                    .Select(parts => new Module { Name = parts[parts.Length - 1].Substring(4, parts[parts.Length - 1].Length - 8) })
                    .ToList();
            }
        }

        /// <summary>
        /// The content with an active extension line for each enabled module (its commented line
        /// uncommented, else one added at the end) and the active lines of the modules that are not
        /// enabled commented out. Every other line stays as it was.
        /// </summary>
        public static string CreateIniFile(string content, List<Module> modules)
        {
            var lines = content.Split('\n');
            var active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var commented = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < lines.Length; i++)
            {
                var match = ExtensionLine.Match(lines[i]);
                var module = match.Success
                    ? modules.FirstOrDefault(m => m.Name.Equals(match.Groups["name"].Value, StringComparison.OrdinalIgnoreCase))
                    : null;
                if (module == null)
                    continue;
                if (match.Groups["off"].Success)
                {
                    if (!commented.ContainsKey(module.Name))
                        commented[module.Name] = i;
                }
                else if (module.IsEnabled)
                    active.Add(module.Name);
                else
                    lines[i] = ";" + lines[i];
            }

            var newLine = content.Contains("\r\n") ? "\r\n" : "\n";
            var added = new List<string>();
            foreach (var module in modules.Where(m => m.IsEnabled && !active.Contains(m.Name)))
            {
                active.Add(module.Name);
                if (commented.TryGetValue(module.Name, out var i))
                    lines[i] = lines[i].Remove(lines[i].IndexOf(';'), 1);
                else
                    added.Add("extension=" + module.Name + newLine);
            }

            var result = string.Join("\n", lines);
            if (added.Count > 0 && result.Length > 0 && !result.EndsWith("\n"))
                result += newLine;
            return result + string.Join("", added);
        }
    }
}
