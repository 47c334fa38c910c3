/*
 * Tests drive the WindowsPortable launcher in two ways: as a child process, and through reflection
 * on its private static methods. Launch runs the launcher with LOCALAPPDATA pointed at a fresh
 * temp folder. The first test predicts the unpack folder from the hash of the embedded image. The
 * other tests call Extract and CheckDirectory through Call and check the exception wrapped inside.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

public class WindowsPortableTests
{
    private const string Client = "DragonBlockSuper.exe";
    /// <summary>
    /// Passing true makes a missing type or assembly throw instead of leaving the field null.
    /// </summary>
    private static readonly Type Launcher = Type.GetType("WindowsPortable, WindowsPortable", true);

    [Fact]
    public void FirstLaunchUnpacksAndLaterLaunchReusesTheFolder()
    {
        var localApp = NewFolder();
        var root = Path.Combine(localApp, "DragonBlockSuper", "launcher-image");
        using (var image = Launcher.Assembly.GetManifestResourceStream("dbs.image.zip"))
        using (var digest = SHA256.Create())
        {
            // The folder name is the lowercase SHA-256 hex with no dashes; for example, hash bytes
            // 0xAB,0x01 give "AB-01" and then "ab01".
            var target = Path.Combine(root, BitConverter.ToString(digest.ComputeHash(image)).Replace("-", "").ToLowerInvariant());
            Assert.Contains(target, Launch(localApp));
            // A file left in the folder survives only if the later launch does not unpack again.
            File.WriteAllText(Path.Combine(target, "marker"), "");
            Assert.Contains(target, Launch(localApp));
            Assert.True(File.Exists(Path.Combine(target, "marker")));
        }
        // No staging folder may remain after either launch.
        Assert.Empty(Directory.GetDirectories(root, ".stage-*"));
    }

    [Fact]
    public void ExtractRefusesUnsafeArchives()
    {
        // Each unsafe name comes with the client, so only its own rule can refuse the archive.
        foreach (var names in new[] { new[] { Client, "/rooted" }, new[] { Client, "a\\b" }, new[] { Client, "c:d" }, new[] { Client, "../up" }, new[] { "other" } })
        {
            var root = NewFolder();
            var bytes = new MemoryStream();
            // leaveOpen is true so that disposing the archive writes its directory but keeps the
            // stream usable.
            using (var archive = new ZipArchive(bytes, ZipArchiveMode.Create, true))
            {
                foreach (var name in names) archive.CreateEntry(name);
            }
            // Rewind so that Extract reads the archive from its start.
            bytes.Position = 0;
            var error = Assert.Throws<TargetInvocationException>(() => Call("Extract", bytes, root, Path.Combine(root, "image")));
            Assert.IsType<InvalidDataException>(error.InnerException);
            // A refused archive must leave nothing behind, not even the image folder.
            Assert.Empty(Directory.GetFileSystemEntries(root));
        }
    }

    [Fact]
    public void CheckDirectoryRefusesASymbolicLink()
    {
        var link = NewFolder() + "-link";
        // The test shells out to ln, so it needs a system that has ln -s.
        using (var ln = Process.Start("ln", "-s \"" + NewFolder() + "\" \"" + link + "\"")) ln.WaitForExit();
        var error = Assert.Throws<TargetInvocationException>(() => Call("CheckDirectory", link));
        Assert.IsType<IOException>(error.InnerException);
    }

    private static string Launch(string localApp)
    {
        var info = new ProcessStartInfo(Launcher.Assembly.Location) { UseShellExecute = false, RedirectStandardOutput = true };
        info.EnvironmentVariables["LOCALAPPDATA"] = localApp;
        using (var process = Process.Start(info))
        {
            // The client inherits the launcher's output, so reading to its end also waits for the client.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }

    private static object Call(string method, params object[] arguments)
    {
        // Invoke wraps anything the method throws in TargetInvocationException.
        return Launcher.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
    }

    private static string NewFolder()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    }
}
