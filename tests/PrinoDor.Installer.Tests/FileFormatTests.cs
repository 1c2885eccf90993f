/*
 * Checks the installer's format readers and writers. ReadId pulls an MSI ProductCode or a bundle
 * id, DotNetRecord packs a .NET install into one string, and Php picks ini templates, lists ext
 * modules and rewrites php.ini. The inputs come from TestBase helpers writing into the per-test
 * temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrinoDor.Installer.Lib;
using Xunit;

namespace PrinoDor.Installer.Tests
{
    /// <summary>What the installer reads from .NET installers, PHP archives and php.ini.</summary>
    public class FileFormatTests : TestBase
    {
        [Fact]
        public void ReadId_GivesTheMsiProductCodeOrTheBundleIdOrNull()
        {
            // The flag picks the format: true reads the MSI ProductCode and false reads a bundle
            // id, so the same MSI read as a bundle gives null below.
            Assert.Equal("{6F2B3A10-5C7D-4E8F-9A1B-2C3D4E5F6A7B}", DotNetRegistration.ReadId(DataFile("runtime.msi"), true));

            var id = Guid.NewGuid();
            Assert.Equal(id.ToString("B").ToUpperInvariant(), DotNetRegistration.ReadId(Bundle(Path.Combine(Temp, "b.exe"), id), false));

            var text = Path.Combine(Temp, "readme.txt");
            // The text is long enough that header reads find bytes rather than an early end of
            // file.
            File.WriteAllText(text, "neither an msi nor a bundle, just text long enough to hold headers........");
            Assert.Null(DotNetRegistration.ReadId(text, true));
            Assert.Null(DotNetRegistration.ReadId(text, false));
            Assert.Null(DotNetRegistration.ReadId(DataFile("runtime.msi"), false));
        }

        [Fact]
        public void DotNetRecord_RoundTripsAndIsNoFolder()
        {
            var record = new DotNetRecord { IsMsi = true, Id = "{6F2B3A10-5C7D-4E8F-9A1B-2C3D4E5F6A7B}", FileName = "runtime.msi" };
            var text = record.ToString();
            // Installed entries are stored as hash/folder, so the record text must hold no slash.
            // Parse in turn rejects real paths of either style.
            Assert.DoesNotContain("/", text);
            var parsed = DotNetRecord.Parse(text);
            Assert.Equal((true, record.Id, "runtime.msi"), (parsed.IsMsi, parsed.Id, parsed.FileName));
            Assert.Null(DotNetRecord.Parse("/opt/php-8.3.1"));
            Assert.Null(DotNetRecord.Parse(@"C:\Installers\runtime.exe"));
        }

        [Fact]
        public void PhpArchive_GivesTheFirstIniFileInOrderAndTheExtModules()
        {
            var archive = PhpArchive(Path.Combine(Temp, "php.zip"), "production");
            // The names are tried in order and the first one the archive holds wins. The archive
            // has no php.ini, so the development template is chosen over the production one.
            var ini = Php.GetPhpIniFile(archive, new[] { "php.ini", "php.ini-development", "php.ini-production" });
            Assert.Equal("php.ini-development", Path.GetFileName(ini));
            Assert.Null(Php.GetPhpIniFile(archive, new[] { "php.ini" }));

            var modules = Php.GetPhpModulesFromFolder(archive);
            Assert.Equal(new[] { "curl", "mbstring", "openssl" }, modules.Select(m => m.Name).OrderBy(n => n));
            // The packed template enables openssl, yet no module reads as enabled.
            Assert.All(modules, m => Assert.False(m.IsEnabled));
        }

        [Fact]
        public void CreateIniFile_EnablesExactlyTheModulesTicked()
        {
            const string content = "[PHP]\r\n; For example:\r\n;   extension=mysqli\r\n;extension=curl\r\nextension=openssl\r\nextension=php_gd.dll\r\n;zend_extension=opcache\r\nmemory_limit=128M";
            var modules = new List<Php.Module>
            {
                new Php.Module { Name = "curl", IsEnabled = true },
                new Php.Module { Name = "openssl", IsEnabled = false },
                new Php.Module { Name = "gd", IsEnabled = true },
                new Php.Module { Name = "opcache", IsEnabled = true },
                new Php.Module { Name = "mysqli", IsEnabled = true },
                new Php.Module { Name = "zip", IsEnabled = false },
            };
            // curl is enabled, openssl is commented out, php_gd.dll is left as it is and opcache
            // is enabled. The indented example stays a comment, so mysqli is appended at the end,
            // and zip, unticked and absent, adds nothing.
            Assert.Equal(
                "[PHP]\r\n; For example:\r\n;   extension=mysqli\r\nextension=curl\r\n;extension=openssl\r\nextension=php_gd.dll\r\nzend_extension=opcache\r\nmemory_limit=128M\r\nextension=mysqli\r\n",
                Php.CreateIniFile(content, modules));
        }
    }
}
