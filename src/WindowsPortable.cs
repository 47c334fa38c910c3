/*
 * Unpacks an embedded zip into a per-user folder named after its expected SHA-256 hash, then
 * starts the executable inside it. Main reads the zip and its hash from manifest resources and
 * checks the archive size and the hash format. It then holds a named mutex keyed by the hash, so
 * parallel launches do not extract the same image together. Inside that lock the archive is hashed
 * and passed to Extract only when the target folder is absent. Any exception ends in a message box
 * and exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class WindowsPortable
{
    private const string Executable = "DragonBlockSuper.exe";
    /// <summary>
    /// Upper bound of 128 MiB, that is 134,217,728 bytes.
    /// </summary>
    private const long MaxArchive = 128L * 1024 * 1024;
    [STAThread]
    private static int Main()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var imageStream = assembly.GetManifestResourceStream("dbs.image.zip"))
            using (var hashReader = new StreamReader(assembly.GetManifestResourceStream("dbs.image.sha256"), Encoding.ASCII))
            {
                var expected = hashReader.ReadToEnd().Trim().ToLowerInvariant();
                // After trimming and lowercasing, the hash must be exactly 64 hex characters; a
                // missing, empty or oversized archive also takes the damaged-download path.
                if (imageStream == null || imageStream.Length == 0 || imageStream.Length > MaxArchive || !Regex.IsMatch(expected, "\\A[0-9a-f]{64}\\z")) throw new InvalidDataException();
                var localApp = Environment.GetEnvironmentVariable("LOCALAPPDATA");
                if (string.IsNullOrWhiteSpace(localApp)) localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var root = Path.Combine(localApp, "DragonBlockSuper", "launcher-image");
                Directory.CreateDirectory(root);
                // A reparse point at the parent or the root is refused, so nothing is written
                // through a redirected folder.
                CheckDirectory(Path.GetDirectoryName(root));
                CheckDirectory(root);
                // The folder is named by the hash, so a different archive gets its own folder and
                // an existing one is reused without rehashing.
                var target = Path.Combine(root, expected);
                using (var lockMutex = new Mutex(false, "Local\\DragonBlockSuper-" + expected))
                {
                    try
                    {
                        try { if (!lockMutex.WaitOne(TimeSpan.FromSeconds(90))) throw new IOException("Le launcher est déjà en préparation."); }
                        catch (AbandonedMutexException) { }
                        try
                        {
                            if (!Directory.Exists(target))
                            {
                                using (var digest = SHA256.Create())
                                {
                                    // ComputeHash reads the stream to its end, so the position is
                                    // reset before the zip reader uses it.
                                    if (BitConverter.ToString(digest.ComputeHash(imageStream)).Replace("-", "").ToLowerInvariant() != expected) throw new InvalidDataException();
                                }
                                imageStream.Position = 0;
                                Extract(imageStream, root, target);
                            }
                            CheckDirectory(target);
                            var path = Path.Combine(target, Executable);
                            if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new InvalidDataException();
                            var info = new ProcessStartInfo(path);
                            info.UseShellExecute = false;
                            info.WorkingDirectory = target;
                            // Disposing only releases the handle; the started process keeps
                            // running and Main returns 0 without waiting.
                            using (Process.Start(info)) { }
                        }
                        finally { lockMutex.ReleaseMutex(); }
                    }
                    catch (UnauthorizedAccessException) { throw new IOException("Windows bloque l’accès au dossier du launcher."); }
                }
            }
            return 0;
        }
        catch (Exception ex)
        {
            // InvalidDataException marks archive or hash problems; any other error shows its own
            // message appended.
            var message = ex is InvalidDataException ? "Le fichier téléchargé est incomplet ou endommagé. Télécharge de nouveau DragonBlockSuper." : "Le launcher ne peut pas démarrer. " + ex.Message;
            MessageBox.Show(message, "DragonBlockSuper", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void CheckDirectory(string path)
    {
        // GetAttributes throws on a missing path, and Main reports that exception.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Le dossier du launcher est redirigé.");
    }

    private static void Extract(Stream bytes, string root, string target)
    {
        // Staging sits under root, so the later Directory.Move stays on one volume.
        var staging = Path.Combine(root, ".stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            using (var archive = new ZipArchive(bytes, ZipArchiveMode.Read, true))
            {
                foreach (var entry in archive.Entries)
                {
                    var name = entry.FullName;
                    // Names with a colon, a backslash or a leading slash are refused outright.
                    if (name.Contains(":") || name.Contains("\\") || name.StartsWith("/")) throw new InvalidDataException();
                    var destination = Path.GetFullPath(Path.Combine(staging, name));
                    // A name such as "../x" resolves outside staging and is rejected here.
                    if (!destination.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
                    // Entry names ending in "/" are folder entries.
                    if (name.EndsWith("/")) Directory.CreateDirectory(destination);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        // Without overwrite, a duplicate entry name throws.
                        entry.ExtractToFile(destination);
                    }
                }
            }
            // The executable must be at the top level of the archive.
            if (!File.Exists(Path.Combine(staging, Executable))) throw new InvalidDataException();
            Directory.Move(staging, target);
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }
}
