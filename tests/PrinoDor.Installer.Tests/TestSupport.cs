/*
 * Shared scaffolding for the tests. TestBase gives each test a private Mono registry, a fresh temp
 * folder, and builders for PHP archives, .NET bundles and canned HTTP clients. Repository runs a
 * Python HTTP server over a laid-out folder and points RepositoryUrl at it. Ui runs window code on
 * STA threads, pumps messages while waiting, closes message boxes and clicks controls by name.
 * Because the registry and the Registered set are process-wide, parallel runs are disabled, and
 * each TestBase wipes the installer key and registered Uninstall keys both before and after its
 * test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using PrinoDor.Installer.Lib;
using PrinoDor.Installer.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrinoDor.Installer.Tests
{
    /// <summary>
    /// The tests keep a machine registry of their own (Mono keeps it under MONO_REGISTRY_PATH);
    /// each starts with no installer key, none of the Uninstall keys tests register, and a fresh
    /// temp folder.
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        public const string Key = @"SOFTWARE\PrinoDor\Installer";
        /// <summary>
        /// Random per instance; xUnit makes one instance per test, so no two tests share a folder.
        /// </summary>
        protected readonly string Temp = Path.Combine(Path.GetTempPath(), "prinodor-tests", Path.GetRandomFileName());
        protected readonly MockSession Session = new MockSession();

        static TestBase()
        {
            // Set in the static constructor so it is in place before any TestBase member runs; the
            // process id keeps separate runs apart.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "prinodor-tests", "registry-" + Process.GetCurrentProcess().Id));
        }

        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// Static so that any test's Dispose can remove keys an earlier test registered.
        /// </summary>
        private static readonly HashSet<string> Registered = new HashSet<string>();

        protected TestBase()
        {
            // Cleaning first clears anything an aborted earlier run left behind.
            Dispose();
            Directory.CreateDirectory(Temp);
        }

        public void Dispose()
        {
            // With false, a missing key is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\PrinoDor", false);
            // ToList copies the set because UnregisterUninstallKey removes from it during the
            // loop.
            foreach (var id in Registered.ToList())
                UnregisterUninstallKey(id);
        }

        protected const string Token = "token-1";

        /// <summary>The repository stand-in serving these PHP versions and one .NET runtime installer.</summary>
        protected static Repository Serving(params string[] phpVersions) => new Repository(Token, dir =>
        {
            foreach (var version in phpVersions)
                PhpArchive(Path.Combine(dir, "php", version.Substring(0, 3), version, $"php-{version}-Win32-x64.zip"));
            Directory.CreateDirectory(Path.Combine(dir, "dotnet", "8.0", "8.0.1"));
            // The one .NET runtime is served alongside every set of PHP versions.
            File.Copy(DataFile("runtime.msi"), Path.Combine(dir, "dotnet", "8.0", "8.0.1", "runtime.msi"));
        });

        /// <summary>Opens the wizard and enters the token on the Token screen.</summary>
        protected FormInstaller EnterToken(string token, Lib.Installer installer = null)
        {
            // Waits until the key type screen shows before clicking.
            var form = Ui.Start(new FormInstaller(Session, installer: installer), ScreenType.KeyType);
            Ui.Click(form.CurrentControl, "buttonToken");
            Assert.IsType<ControlToken>(form.CurrentControl);
            Ui.Type(form.CurrentControl, "textBoxToken", token);
            Ui.Click(form.CurrentControl, "buttonContinue");
            return form;
        }

        protected static string Read(string name) => Utils.GetRegistryValue(Key, name);

        /// <summary>Registers an id the way Windows does once an installer ran.</summary>
        protected static void RegisterUninstallKey(string id, string displayName = null, string bundleCachePath = null)
        {
            // Remembered so that Dispose can remove it.
            Registered.Add(id);
            using (var key = Registry.LocalMachine.CreateSubKey(Uninstall + id))
            {
                if (displayName != null)
                    key.SetValue("DisplayName", displayName);
                if (bundleCachePath != null)
                    key.SetValue("BundleCachePath", bundleCachePath);
            }
        }

        protected static void UnregisterUninstallKey(string id)
        {
            Registered.Remove(id);
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall + id, false);
        }

        /// <summary>A PHP archive laid out as PHP ships it for Windows.</summary>
        protected static string PhpArchive(string path, string ini = "[PHP]\n;extension=curl\n;extension=mbstring\nextension=openssl\n")
        {
            // By default the template comments out curl and mbstring and enables openssl, and both
            // templates get the same text.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                void Add(string name, string text)
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                        writer.Write(text);
                }
                // php.exe holds the archive's name, so archives with different names differ in
                // bytes and hash.
                Add("php.exe", "MZ " + Path.GetFileName(path));
                Add("php.ini-development", ini);
                Add("php.ini-production", ini);
                // Files outside ext, which the module list leaves out.
                Add("dev/php8.lib", "lib");
                Add("lib/readme.txt", "lib");
                foreach (var module in new[] { "curl", "mbstring", "openssl" })
                    Add($"ext/php_{module}.dll", "dll");
            }
            return path;
        }

        /// <summary>A minimal PE file with a .wixburn section holding the bundle id.</summary>
        protected static string Bundle(string path, Guid id)
        {
            // 0x118 bytes hold an MZ header, a PE header at 0x40 and one section whose raw data
            // starts at 0x100.
            var bytes = new byte[0x118];
            bytes[0] = (byte)'M';
            bytes[1] = (byte)'Z';
            // Offset 0x3C holds the PE header's offset, 0x40.
            BitConverter.GetBytes(0x40).CopyTo(bytes, 0x3C);
            "PE\0\0".Select(c => (byte)c).ToArray().CopyTo(bytes, 0x40);
            // NumberOfSections sits 6 bytes into the PE header and is set to 1. With no optional
            // header, the section table follows the 20-byte file header at 0x58.
            BitConverter.GetBytes((ushort)1).CopyTo(bytes, 0x46);
            ".wixburn".Select(c => (byte)c).ToArray().CopyTo(bytes, 0x58);
            // PointerToRawData lies 20 bytes into the section header, placing the section's data
            // at 0x100.
            BitConverter.GetBytes(0x100).CopyTo(bytes, 0x58 + 20);
            // Two fixed values are written first, then the bundle GUID at 0x108 in
            // Guid.ToByteArray order.
            BitConverter.GetBytes(0x00F14300).CopyTo(bytes, 0x100);
            BitConverter.GetBytes(2).CopyTo(bytes, 0x104);
            id.ToByteArray().CopyTo(bytes, 0x108);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Read from the Data folder beside the test assembly.
        /// </summary>
        protected static string DataFile(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);

        /// <summary>An HttpClient whose answers come from the test.</summary>
        protected static HttpClient Answering(Func<HttpRequestMessage, HttpResponseMessage> answer) => new HttpClient(new Handler(answer));

        private class Handler : HttpMessageHandler
        {
            private readonly Func<HttpRequestMessage, HttpResponseMessage> _answer;
            public Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) { _answer = answer; }

            protected override System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
                => System.Threading.Tasks.Task.FromResult(_answer(request));
        }
    }

    /// <summary>
    /// The repository stand-in (stubs/repository.py) serving a folder on 127.0.0.1, which the
    /// installer finds through the RepositoryUrl registry value.
    /// </summary>
    public sealed class Repository : IDisposable
    {
        /// <summary>
        /// A random folder of its own, apart from the test's temp folder.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "prinodor-tests", Path.GetRandomFileName());
        public string Url { get; }
        private readonly Process _server;

        public Repository(string token, Action<string> layOut)
        {
            Directory.CreateDirectory(Dir);
            // One token per line in a tokens file at the root of the served folder.
            File.WriteAllText(Path.Combine(Dir, "tokens"), token + "\n");
            layOut(Dir);
            // Binding to port 0 lets the system pick a free port, which is released again for the
            // server to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _server = Process.Start(new ProcessStartInfo("python3", $"\"{Stub()}\" \"{Dir}\" --port {port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the server writes its first line, taken as the sign that it is ready.
            _server.StandardOutput.ReadLine();
            Url = $"http://127.0.0.1:{port}";
            // The installer finds the server through this value, which TestBase wipes along with
            // the rest of the key.
            Utils.AddRegistryValue(TestBase.Key, "RepositoryUrl", Url);
        }

        private static string Stub()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the output folder to the first ancestor holding stubs/repository.py;
            // dir.Parent turns null at the root and the loop then throws.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "repository.py")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs", "repository.py");
        }

        public void Dispose()
        {
            // Waits after Kill so the process is gone before the next test starts.
            _server.Kill();
            _server.WaitForExit();
        }
    }

    /// <summary>
    /// Drives the windows: each test body runs on an STA thread of its own, like Program.Main.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// An exception is caught on the thread and rethrown on the caller with its original stack
        /// trace. Open forms are disposed so none carries into the next run.
        /// </summary>
        public static void Run(Action body)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try { body(); }
                catch (Exception e) { error = e; }
                finally
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                        form.Dispose();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Three minutes is the bound for a window that never closes.
            if (!thread.Join(TimeSpan.FromMinutes(3)))
                throw new TimeoutException("The window did not finish");
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Waited in vain");
                // Pumps messages while polling, so the window's events and timers run on this
                // thread.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Shows the wizard and waits for its first screen.
        /// </summary>
        public static FormInstaller Start(FormInstaller form, ScreenType first)
        {
            form.Show();
            // The form counts as started once the expected screen is on top of PreviousScreens.
            WaitFor(() => form.PreviousScreens.Count > 0 && form.PreviousScreens.Peek() == first);
            return form;
        }

        /// <summary>
        /// Runs the action while closing, as a user would, every message box it opens; gives their captions.
        /// </summary>
        public static List<string> ClosingMessageBoxes(Action action, Func<Form, bool> alsoClose = null)
        {
            var captions = new List<string>();
            var closed = new HashSet<Form>();
            // A WinForms timer on this thread ticks while the action's modal loops pump messages,
            // such as a shown message box or dialog.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // closed keeps a box from being counted twice while it closes. Forms closed
                // through alsoClose are not added, so they can be offered again on a later tick.
                foreach (var form in Application.OpenForms.Cast<Form>().Except(closed).ToList())
                {
                    // Message boxes are matched by their form's type name.
                    if (form.GetType().Name == "MessageBoxForm")
                    {
                        closed.Add(form);
                        captions.Add(form.Text);
                        form.Close();
                    }
                    else if (alsoClose != null && alsoClose(form))
                        form.Close();
                }
            };
            timer.Start();
            try { action(); }
            finally { timer.Dispose(); }
            return captions;
        }

        public static T Find<T>(Control root, string name) where T : Control
            => root.Controls.Find(name, true).OfType<T>().First(c => c.Visible);

        public static void Click(Control root, string name) => Find<Button>(root, name).PerformClick();

        public static void Type(Control root, string name, string text) => Find<TextBox>(root, name).Text = text;

        /// <summary>Clicks the check box drawn at a product file's node.</summary>
        public static void ClickFile(ControlProducts products, string fileName)
        {
            var tree = Find<TreeView>(products, "treeViewProducts");
            // ExpandAll and DoEvents create and lay out the child nodes, so node.Bounds has real
            // coordinates.
            tree.ExpandAll();
            Application.DoEvents();
            var node = All(tree.Nodes).First(n => n.Text == fileName);
            // The click lands 4 pixels inside the node's top-left corner, where the check box is
            // drawn.
            var args = new TreeNodeMouseClickEventArgs(node, MouseButtons.Left, 1, node.Bounds.X + 4, node.Bounds.Y + 4);
            // The private handler is invoked by reflection because no real mouse click is sent.
            typeof(ControlProducts).GetMethod("treeViewProducts_NodeMouseClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(products, new object[] { tree, args });
        }

        private static IEnumerable<TreeNode> All(TreeNodeCollection nodes)
            => nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(All(n.Nodes)));
    }
}
