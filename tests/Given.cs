using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

// Mono's registry and the user's folders are shared by every test in the run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeldaRia.Tests
{
    // What the tests start from: a machine with nothing of Bravara's on it, downloads on the
    // storage stand-in, and the list naming them.
    static class Given
    {
        // The test output folder, which holds the built program and its stand-ins.
        public static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

        public static void CleanMachine()
        {
            Registry.CurrentUser.DeleteSubKeyTree(Paths.SetupKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(Paths.DesktopKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(Paths.TallyKey, false);
            Engine.DeleteDirectory(Paths.TallyDir);
            File.Delete(Paths.TallyDir + ".log");   // the connector stand-in's
            foreach (var lnk in new[] { Paths.DesktopStartMenuShortcut, Paths.DesktopDesktopShortcut, Paths.TallyStartMenuShortcut })
                File.Delete(lnk);
        }

        // A new, empty folder inside the user's profile.
        public static string Folder()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "t-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // Puts a desktop build of the given version, as a zip holding one folder, and the
        // connector stand-in into storage, and returns the unsigned list that names them. An
        // extra zip entry, if named, holds that many random bytes.
        public static string List(string storage, string desktopVersion, string extra = null, int extraBytes = 1)
        {
            var zip = Put(storage, "downloads/desktop/bravara-desktop-" + desktopVersion + ".zip");
            File.Delete(zip);
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (var name in new[] { "Bravara/Bravara.exe", "Bravara/" + desktopVersion + ".txt" })
                    using (var w = new StreamWriter(archive.CreateEntry(name).Open())) w.Write("Bravara " + desktopVersion);
                if (extra != null)
                {
                    var bytes = new byte[extraBytes];
                    new Random(1).NextBytes(bytes);
                    using (var s = archive.CreateEntry(extra).Open()) s.Write(bytes, 0, bytes.Length);
                }
            }
            var tally = Put(storage, "downloads/tally/bravara-tally-1.4.1.exe");
            var setup = Put(storage, "downloads/setup/PeldaRia-1.1.1.exe");
            File.Copy(Path.Combine(Here, "bravara-tally.exe"), tally, true);
            File.Copy(Path.Combine(Here, "PeldaRia.exe"), setup, true);
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "updatedAt", "2026-12-01T00:00:00.000Z" },
                { "setup", Entry(storage, setup, "1.1.1") },
                { "desktop", Entry(storage, zip, desktopVersion) },
                { "tally", Entry(storage, tally, "1.4.1") },
            });
        }

        static string Put(string storage, string path)
        {
            var file = Path.Combine(storage, Downloads.Bucket, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            return file;
        }

        static Dictionary<string, object> Entry(string storage, string file, string version)
        {
            var bytes = File.ReadAllBytes(file);
            using (var sha = SHA256.Create())
                return new Dictionary<string, object>
                {
                    { "version", version },
                    { "file", file.Substring(Path.Combine(storage, Downloads.Bucket).Length + 1) },
                    { "sha256", BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() },
                    { "bytes", bytes.Length },
                };
        }

        // Runs xdotool, which finds and drives the windows on the display, and gives its answer.
        public static string Xdotool(string arguments)
        {
            using (var x = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                Assert.True(x.WaitForExit(30000), "no window");
                return x.StandardOutput.ReadToEnd().Trim();
            }
        }

        // The built program started as a user starts it, from the output folder with that
        // folder on PATH, so the stand-ins for cmd.exe and PING.EXE are found.
        public static Process Start(string exe, string arguments)
        {
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Here
            };
            start.EnvironmentVariables["PATH"] = Here + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            return Process.Start(start);
        }
    }

    // A machine with nothing of Bravara's on it, and the storage stand-in serving a folder.
    public abstract class OnACleanMachine : IDisposable
    {
        internal readonly string storage = Given.Folder();
        internal readonly string root = Given.Folder();
        internal readonly StorageServer server;

        protected OnACleanMachine()
        {
            Given.CleanMachine();
            server = new StorageServer(storage);
        }

        public void Dispose() { server.Dispose(); }

        // The Engine as SetupForm hands the list over once it is verified.
        internal static Engine For(string list, string root, Report report = null)
        {
            return new Engine(Manifest.Parse(list), root, report ?? delegate { }, message => false);
        }
    }
}
