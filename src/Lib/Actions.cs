/*
 * Holds the installer's shared constants and a static helper library, and releases a stored server
 * registration. Registration.ReleaseStored reads the saved token through Utils.GetRegistryValue
 * and passes it to Net.Unregister. With a pump callback, that call runs under Utils.Run so the
 * caller's thread keeps working. It then blanks the stored values whether or not the release
 * worked. Utils also covers folder backup and removal, zip extraction, the persistent User or
 * Machine Path variable, DataContract-to-Base64 serialization, exception message flattening and
 * logging to the console and an AppData log file. Wherever an isUser flag appears, true selects
 * HKEY_CURRENT_USER or the User target, and false selects HKEY_LOCAL_MACHINE or the Machine
 * target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Microsoft.Win32;
using PrinoDor.Installer.UI;

namespace PrinoDor.Installer.Lib
{
    /// <summary>
    /// Constant key names. Inside this class, KeyType refers to the string constant, not to the
    /// KeyType enum declared in the same namespace.
    /// </summary>
    public class SessionVars
    {
        public const string Token = "TOKEN";
        public const string KeyType = "KEY";
        public const string RegistryTokenPath = "REGISTRY_TOKEN_PATH";
        public const string DotNetProduct = "DOTNET_PRODUCT";
        public const string PhpProduct = "PHP_PRODUCT";
    }
    public class RegistryVars
    {
        /// <summary>
        /// Subkey path under HKCU or HKLM, picked by isUser. ReleaseStored reads "Token" here and
        /// blanks both "Token" and "PhpToken".
        /// </summary>
        public const string PrinoDorInstaller = @"SOFTWARE\PrinoDor\Installer";
    }
    public class NetVars
    {
        /// <summary>
        /// ReleaseStored passes UnregisterUrl to Net.Unregister. The other URLs are plain constants
        /// here.
        /// </summary>
        public const string RegisterUrl = "https://licensing.example/api/server/register";
        public const string UnregisterUrl = "https://licensing.example/api/server/unregister";
        public const string ProductsUrlDotnet = "https://products.example/dotnet";
        public const string ProductsUrlPhp = "https://products.example/php";
    }
    /// <summary>
    /// ReleaseStored only calls Log; the string indexer is part of the contract but unused in this
    /// file.
    /// </summary>
    public interface ISession
    {
        string this[string name] { get; set; }
        void Log(string message);
    }
    public enum InstallationType
    {
        AlongSide,
        Replace
    }
    public enum KeyType
    {
        LicenceKey,
        Token
    }
    public static class Registration
    {
        /// <summary>
        /// Releases the registration stored from a previous installation/setup run, so the agent can
        /// cleanly re-register on the next connect.
        /// A failed unregister (e.g. the token was already released elsewhere) is logged and ignored,
        /// so the connect is never blocked by it. The optional <paramref name="pump"/> keeps the UI
        /// alive while we wait.
        /// </summary>
        public static void ReleaseStored(ISession session, bool isUser, HttpClient client = null, Action pump = null)
        {
            // If the read throws, the method returns before clearing anything, so the stored
            // values stay as they were.
            string token;
            try
            {
                token = Utils.GetRegistryValue(RegistryVars.PrinoDorInstaller, "Token", isUser);
            }
            catch (Exception ex)
            {
                session.Log($"Could not read the stored token: {ex.ExpandToMessage()}");
                return;
            }
            // Null or empty means nothing is stored, including after an earlier run blanked the
            // values, so both the release and the clearing are skipped.
            if (string.IsNullOrEmpty(token))
                return;

            try
            {
                // With a pump, the call runs on a background task and pump is called roughly every
                // 10 ms. A failure comes back from Utils.Run wrapped in an AggregateException,
                // which ExpandToMessage flattens to the inner messages.
                if (pump != null)
                {
                    Utils.Run(() => { Net.Unregister(NetVars.UnregisterUrl, token, client); return true; }, pump, 10);
                }
                else
                {
                    Net.Unregister(NetVars.UnregisterUrl, token, client);
                }
        
                // Reached only if the unregister call returned without throwing.
                session.Log("Released the previous server registration with CLN");
            }
            catch (Exception ex)
            {
                session.Log($"Could not release the previous registration, continuing: {ex.ExpandToMessage()}");
            }
            // Clear the stored token either way: if the release succeeded it's spent, and if not we'd
            // rather let the agent register fresh than keep retrying with a token whose user_id is already taken.
            try
            {
                // Writes empty strings instead of deleting the values, so a later run reads "" and
                // returns at the IsNullOrEmpty check.
                Utils.AddRegistryValue(RegistryVars.PrinoDorInstaller, "Token", string.Empty, isUser);
                Utils.AddRegistryValue(RegistryVars.PrinoDorInstaller, "PhpToken", string.Empty, isUser);
            }
            catch (Exception ex)
            {
                session.Log($"Could not clear the stored token: {ex.ExpandToMessage()}");
            }
        }
    }
    public static class Utils
    {
        public static void EnsureDirectoryExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
        public static void DeleteFileIfExists(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        public static void DeleteFolderIfExists(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        public static void BackupFolderIfExists(string path)
        {
            if (Directory.Exists(path))
            {
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string appFolder = Path.Combine(appDataPath, "PrinoDorInstaller");
                string backupFolder = Path.Combine(appFolder, "Backups");
                EnsureDirectoryExists(backupFolder);

                // Trailing separators are trimmed first because GetFileName of "C:\Apps\Tool\" is
                // empty. Trimmed, the backup becomes Backups\Tool_yyyyMMdd_HHmmss.
                string folderName = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string newFolderName = $"{folderName}_{timestamp}";

                string backupPath = Path.Combine(backupFolder, newFolderName);
                // Move can't cross drives, so a folder on another drive than the backups is copied
                // there and then deleted.
                try
                {
                    Directory.Move(path, backupPath);
                }
                catch (IOException) when (!Directory.Exists(backupPath))
                {
                    string source = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    Directory.CreateDirectory(backupPath);
                    foreach (string folder in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                        Directory.CreateDirectory(backupPath + folder.Substring(source.Length));
                    foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                        File.Copy(file, backupPath + file.Substring(source.Length));
                    // The source is only deleted after every copy has succeeded; an exception from
                    // File.Copy leaves it in place.
                    Directory.Delete(source, true);
                }
            }
        }
        /// <summary>
        /// Only builds the path; it neither creates nor checks the file.
        /// </summary>
        public static string GetTempFilePath(string fileName)
        {
            return Path.Combine(Path.GetTempPath(), fileName);
        }
        public static string ExtractZip(string zipFilePath, string extractionPath)
        {
            EnsureDirectoryExists(extractionPath);
            // Extracts into a fresh random folder inside extractionPath first so the archive's
            // layout can be inspected before anything lands there; being on the same drive, it can
            // then be moved into place.
            string tempPath = Path.Combine(extractionPath, Path.GetRandomFileName());
            Directory.CreateDirectory(tempPath);
            // ExtractToDirectory throws if a target file already exists, which the freshly created
            // folder avoids.
            ZipFile.ExtractToDirectory(zipFilePath, tempPath);

            var directories = Directory.GetDirectories(tempPath);

            // A single top-level folder with no files beside it is treated as a wrapper and renamed
            // to the zip's base name, e.g. "tool.zip" holding "tool-1.2/" ends up as extractionPath\tool.
            if (directories.Length == 1 && Directory.GetFiles(tempPath).Length == 0) // Wrapped
            {
                string zipFileName = Path.GetFileNameWithoutExtension(zipFilePath);
                // Directory.Move throws if extractionPath\<zip name> already exists, so that
                // folder must be cleared beforehand.
                Directory.Move(directories[0], Path.Combine(extractionPath, zipFileName));
                Directory.Delete(tempPath, true);

                return zipFileName;
            }
            else if (directories.Length > 0) //Unwrapped
            {
                string zipFileName = Path.GetFileNameWithoutExtension(zipFilePath);
                Directory.Move(tempPath, Path.Combine(extractionPath, zipFileName));
                return zipFileName;
            }

            // An archive holding only files at its root, or nothing, returns null and leaves its
            // contents in the random folder.
            return null;
        }
        /// <summary>
        /// Passing false means a missing key is not an error. DeleteSubKey still throws if the key
        /// has subkeys of its own.
        /// </summary>
        public static void DeleteRegistryPath(string registryKey, bool isUser = false)
        {
            if (isUser)
            {
                Registry.CurrentUser.DeleteSubKey(registryKey, false);
            }
            else
            {
                Registry.LocalMachine.DeleteSubKey(registryKey, false);
            }
        }
        /// <summary>
        /// CreateSubKey opens the key for writing, creating any missing part of the path. A string
        /// value is stored as REG_SZ.
        /// </summary>
        public static void AddRegistryValue(string registryKey, string key, string value, bool isUser = false)
        {
            using (RegistryKey reg = isUser
           ? Registry.CurrentUser.CreateSubKey(registryKey)
           : Registry.LocalMachine.CreateSubKey(registryKey))
            {
                reg.SetValue(key, value);
            }
        }
        /// <summary>
        /// Opens the key through CreateSubKey, so a read creates the key if it is absent. A missing
        /// value returns null.
        /// </summary>
        public static string GetRegistryValue(string registryKey, string key, bool isUser = false)
        {
            using (RegistryKey reg = isUser
          ? Registry.CurrentUser.CreateSubKey(registryKey)
          : Registry.LocalMachine.CreateSubKey(registryKey))
            {
                return reg.GetValue(key)?.ToString();
            }
        }
        /// <summary>
        /// Returns just the scheme + host of a URL, e.g. "https://repo.example" —
        /// enough to tell an operator where a failed call was headed without exposing the full,
        /// potentially credential-bearing URL. Falls back to a fixed placeholder if the value
        /// isn't parseable as an absolute URL.
        /// </summary>
        public static string UrlOrigin(string url)
        {
            // Null and empty input are returned unchanged rather than replaced by the placeholder.
            if (string.IsNullOrEmpty(url))
                return url;
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                ? uri.Scheme + "://" + uri.Host
                : "<url>";
        }
        /// <summary>
        /// ASCII encoding turns every non-ASCII character into '?', so such inputs can hash alike.
        /// The 16-byte digest becomes 32 lowercase hex characters.
        /// </summary>
        public static string Md5(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.ASCII.GetBytes(input);
                byte[] hash = md5.ComputeHash(inputBytes);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }
        /// <summary>
        /// Writes DataContract XML into memory and returns it as Base64. BinaryDeserialize with the
        /// same T reverses it, and null input gives null.
        /// </summary>
        public static string BinarySerialize<T>(T obj) where T : class
        {
            if (obj == null)
                return null;

            using (MemoryStream ms = new MemoryStream())
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(T));
                serializer.WriteObject(ms, obj);
                return Convert.ToBase64String(ms.ToArray());
            }
        }
        public static T BinaryDeserialize<T>(string serializedObj) where T : class
        {
            // Empty or null input gives null. Input that is not valid Base64 throws
            // FormatException from Convert.
            if (string.IsNullOrEmpty(serializedObj))
                return null;

            using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(serializedObj)))
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(T));
                return serializer.ReadObject(ms) as T;
            }
        }
        /// <summary>
        /// Reads and writes the persisted User or Machine variable. The current process's own Path
        /// is not changed by these calls.
        /// </summary>
        public static void AddToEnvPath(string newPath, bool isUser = false)
        {
            string envPathKey = "Path";
            string currentPath = isUser
           ? Environment.GetEnvironmentVariable(envPathKey, EnvironmentVariableTarget.User)
           : Environment.GetEnvironmentVariable(envPathKey, EnvironmentVariableTarget.Machine);

            // An empty or unset Path is set to just newPath; the duplicate check compares whole
            // entries without trimming and ignores case.
            if ((currentPath ?? string.Empty).Split(';').Contains(newPath, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            // With currentPath "C:\a" and newPath "C:\b" the result is "C:\a;C:\b". An unset Path
            // becomes just "C:\b".
            string updatedPath = string.IsNullOrEmpty(currentPath) ? newPath : currentPath + ";" + newPath;

            if (isUser)
            {
                Environment.SetEnvironmentVariable(envPathKey, updatedPath, EnvironmentVariableTarget.User);
            }
            else
            {
                Environment.SetEnvironmentVariable(envPathKey, updatedPath, EnvironmentVariableTarget.Machine);
            }
        }
        /// <summary>
        /// Entries are trimmed only for comparison and kept as written otherwise. Empty entries are
        /// dropped, and the variable is rewritten even when nothing matched.
        /// </summary>
        public static void RemoveFromEnvPath(string removePath, bool isUser = false)
        {
            string envPathKey = "Path";
            string currentPath = isUser
           ? Environment.GetEnvironmentVariable(envPathKey, EnvironmentVariableTarget.User)
           : Environment.GetEnvironmentVariable(envPathKey, EnvironmentVariableTarget.Machine);

            if (string.IsNullOrEmpty(currentPath))
            {
                return;
            }

            // Example: "C:\a; C:\b;;C:\c" with removePath "C:\b" splits to "C:\a", " C:\b" and
            // "C:\c". The middle one trims to a match, giving "C:\a;C:\c".
            string[] updatedPaths = currentPath.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                                               .Where(p => !string.Equals(p.Trim(), removePath, StringComparison.OrdinalIgnoreCase))
                                               .ToArray();

            string newPath = string.Join(";", updatedPaths);

            if (isUser)
            {
                Environment.SetEnvironmentVariable(envPathKey, newPath, EnvironmentVariableTarget.User);
            }
            else
            {
                Environment.SetEnvironmentVariable(envPathKey, newPath, EnvironmentVariableTarget.Machine);
            }
        }
        /// <summary>
        /// Same rules as the single-path overload; an entry is dropped if it equals any of
        /// removePaths after trimming, ignoring case.
        /// </summary>
        public static void RemoveFromEnvPath(string[] removePaths, bool isUser = false)
        {
            string envPathKey = "Path";
            string currentPath = isUser
                ? Environment.GetEnvironmentVariable(envPathKey, EnvironmentVariableTarget.User)
                : Environment.GetEnvironmentVariable(envPathKey, EnvironmentVariableTarget.Machine);

            if (string.IsNullOrEmpty(currentPath))
            {
                return;
            }

            string[] updatedPaths = currentPath
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(p => !removePaths.Any(rp => string.Equals(p.Trim(), rp, StringComparison.OrdinalIgnoreCase)))
                .ToArray();

            string newPath = string.Join(";", updatedPaths);

            if (isUser)
            {
                Environment.SetEnvironmentVariable(envPathKey, newPath, EnvironmentVariableTarget.User);
            }
            else
            {
                Environment.SetEnvironmentVariable(envPathKey, newPath, EnvironmentVariableTarget.Machine);
            }
        }
        /// <summary>
        /// With isUser true only the User Path is edited. With false, the Machine Path is edited
        /// first and then the User Path.
        /// </summary>
        public static void RemoveFromEnvPathBoth(string[] removePaths, bool isUser = false)
        {
            RemoveFromEnvPath(removePaths, isUser);
            if (!isUser)
            {
                RemoveFromEnvPath(removePaths, !isUser);
            }
        }
        /// <summary>
        /// Entries are returned untrimmed, with empty ones removed. An unset Path gives an empty
        /// array.
        /// </summary>
        public static string[] GetEnvPath(bool isUser = false)
        {
            string envPathKey = "Path";
            string currentPath = isUser
                ? Environment.GetEnvironmentVariable(envPathKey, EnvironmentVariableTarget.User)
                : Environment.GetEnvironmentVariable(envPathKey, EnvironmentVariableTarget.Machine);

            if (string.IsNullOrEmpty(currentPath))
            {
                return Array.Empty<string>();
            }

            return currentPath.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }
        public static string[] GetEnvPathBoth(bool isUser = false)
        {
            Utils.Log($"Getting environment paths as well. IsUser = {isUser}");
            string[] currentPath = GetEnvPath(isUser);
            if (!isUser)
            {
                Utils.Log($"Getting environment paths2 as well. IsUser= {isUser}");
                string[] currentPath2 = GetEnvPath(!isUser);
                // Machine entries come first. Distinct compares case-sensitively, so "C:\A" and
                // "c:\a" both remain.
                currentPath = currentPath.Concat(currentPath2).Distinct().ToArray();
            }
            return currentPath;
        }
        public static void RemoveAllFromEnvPath(string removePath, bool isUser = false)
        {
            // Guards the empty case because FolderPathsContains with "" would match every entry
            // and clear the whole Path.
            if (string.IsNullOrEmpty(removePath)) return;
            Utils.Log($"{removePath} will be removed from environment path. IsUser= {isUser}");
            // Removes every entry that contains removePath as a substring, ignoring case, e.g.
            // "PrinoDor" also removes "C:\PrinoDorTools\bin".
            RemoveFromEnvPath(Utils.FolderPathsContains(Utils.GetEnvPath(isUser), removePath), isUser);
        }
        public static void RemoveAllFromEnvPathBoth(string removePath, bool isUser = false)
        {
            RemoveAllFromEnvPath(removePath, isUser);
            if (!isUser)
            {
                RemoveAllFromEnvPath(removePath, !isUser);
            }
        }
        /// <summary>
        /// Null inputs give an empty array and null entries are skipped. The match is a
        /// case-insensitive substring test.
        /// </summary>
        public static string[] FolderPathsContains(string[] folderPaths, string searchString)
        {
            if (folderPaths == null || searchString == null)
            {
                return new string[0];
            }
            return folderPaths.Where(path => path != null && path.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        }
        /// <summary>
        /// For an AggregateException, each inner exception's full text is written first, then the
        /// aggregate's own ToString.
        /// </summary>
        public static string ExpandToString(this Exception ex)
        {
            StringBuilder sb = new StringBuilder();

            AggregateException aggregateException = ex as AggregateException;
            if (aggregateException != null)
            {
                foreach (Exception e in aggregateException.InnerExceptions)
                {
                    sb.Append(e.ToString());
                    sb.AppendLine();
                }
            }

            sb.Append(ex.ToString());
            sb.AppendLine();

            return sb.ToString();
        }
        /// <summary>
        /// Returns "" for null. Otherwise messages are collected depth-first, each distinct text
        /// once, joined by newlines.
        /// </summary>
        public static string ExpandToMessage(this Exception ex)
        {
            if (ex == null)
                return string.Empty;

            var messages = new List<string>();
            CollectMessages(ex, messages);

            return string.Join(Environment.NewLine, messages);
        }
        private static void CollectMessages(Exception ex, List<string> into)
        {
            // An aggregate contributes no message of its own; only its inner exceptions are
            // visited.
            if (ex is AggregateException agg)
            {
                foreach (var inner in agg.InnerExceptions)
                {
                    CollectMessages(inner, into);
                }
                return;
            }
            // Duplicate messages are matched by exact text, so a wrapper that repeats its inner
            // message appears once.
            if (!into.Contains(ex.Message))
            {
                into.Add(ex.Message);
            }

            if (ex.InnerException != null)
            {
                CollectMessages(ex.InnerException, into);
            }
        }
        /// <summary>
        /// Extracts the whole archive into a new temp folder and searches it recursively. Wildcards
        /// in filename are honoured by GetFiles. The folder stays in place because the returned
        /// path points into it.
        /// </summary>
        public static string ExtractFile(string zipfile, string filename)
        {
            if (!File.Exists(zipfile))
                throw new FileNotFoundException("Zip file not found", zipfile);

            string tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempPath);

            ZipFile.ExtractToDirectory(zipfile, tempPath);

            string[] exeFiles = Directory.GetFiles(tempPath, filename, SearchOption.AllDirectories);

            // No match returns null; when several match, the first in enumeration order is
            // returned.
            if (exeFiles.Length == 0)
            {
                return null;
            }
            return exeFiles[0]; // Return the path of the first found exe file
        }
        public static void Log(string message)
        {
            Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}");
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string appFolder = Path.Combine(appDataPath, "PrinoDorInstaller");
            EnsureDirectoryExists(appFolder);
            // Each call reopens and appends to %AppData%\PrinoDorInstaller\Install.log, creating
            // the folder when it is missing.
            File.AppendAllText(Path.Combine(appFolder, "Install.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message} \n");
        }
        /// <summary>
        /// Runs <paramref name="waitAct"/> on a background thread and keeps pumping <paramref name="doAct"/>
        /// (messages/timers) on the current thread until it completes. Used by the MSI custom actions
        /// (they run on the installer's message thread, whose queue only empties while it is blocked in
        /// a dialog message loop) to keep a WiX progress/wait dialog painted and responsive while the
        /// service registration (HTTP + a write-repo fetch that can take a while) is in flight — without
        /// pumping, the dialog just sits frozen for the duration of that work.
        /// </summary>
        public static TResult Run<TResult>(Func<TResult> waitAct, Action doAct, int delay = 10)
        {
            Task<TResult> task = Task.Run(waitAct);
            while (!task.IsCompleted)
            {
                doAct();
                // delay is in milliseconds and sets how often doAct runs while the task is
                // pending.
                Task.Delay(delay).Wait();
            }
            // After the loop the task is done. Wait rethrows a fault as AggregateException before
            // Result is read.
            task.Wait();

            return task.Result;
        }

        /// <summary>
        /// Same loop for work with no result; a fault surfaces from task.Wait.
        /// </summary>
        public static void Run(Action waitAct, Action doAct, int delay = 10)
        {
            Task task = Task.Run(waitAct);
            while (!task.IsCompleted)
            {
                doAct();
                Task.Delay(delay).Wait();
            }
            task.Wait();
        }

  
    }
}
