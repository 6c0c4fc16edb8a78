using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;

namespace PeldaRia
{
    // How a step is going: progress is the bar's fraction, below 0 for a step of unknown
    // length; cancellable says whether Cancel can still stop the work.
    delegate void Report(string status, double progress, bool cancellable);

    // Fetches the latest build of each product, lays it down in the folder chosen at
    // install time, and registers it with Windows so it appears in Apps & Features.
    internal sealed class Engine
    {
        public const string DesktopName = "Bravara for Windows";

        public const string TallyName = "the Tally connector";

        /// <summary>
        /// Set once in the constructor and read by every step; none of them change after
        /// construction.
        /// </summary>
        readonly Manifest manifest;
        readonly string root;
        readonly Report report;
        readonly Func<string, bool> askRetry;
        /// <summary>
        /// Volatile because Cancel is called from another thread than the one running Run and
        /// Download.
        /// </summary>
        volatile bool cancelled;
        /// <summary>
        /// Cleared for good once renames or the connector copy begin, after which Cancel does
        /// nothing.
        /// </summary>
        volatile bool cancellable = true;
        /// <summary>
        /// The request being read, if any, so Cancel can abort it; null between downloads.
        /// </summary>
        HttpWebRequest current;

        // What the caller needs to know once Run returns.
        public bool TallyPaired;
        public bool DesktopInstalled;
        public bool TallyInstalled;

        public Engine(Manifest manifest, string root, Report report, Func<string, bool> askRetry)
        {
            this.manifest = manifest;
            this.root = root;
            this.report = report;
            this.askRetry = askRetry;
        }

        // Only takes effect while it is still safe to stop. A download in progress is
        // aborted rather than left to finish.
        public void Cancel()
        {
            if (!cancellable) return;
            cancelled = true;
            var r = current;
            if (r != null) r.Abort();
        }

        void CheckCancelled()
        {
            if (cancelled) throw new OperationCanceledException();
        }

        public void Run(bool desktop, bool tally, int waitForDesktopSeconds)
        {
            // Unless a folder was noted by an earlier install, one outside the user's own
            // folder is refused before anything is downloaded.
            if (Paths.SavedRoot == null && !Paths.InProfile(root))
                throw new SetupException("Choose an install folder inside your own user folder, then try again.");

            var state = State.Load(root);
            GuardFolder(state, desktop);

            // A product is fetched when its recorded version differs from the one offered,
            // or when its program is missing from the folder.
            bool needDesktop = desktop && (!state.Matches("desktop", manifest.Desktop) || !File.Exists(Paths.DesktopExe(root)));
            // The connector's folder is not under root, so only its program file is checked there.
            bool needTally = tally && (!state.Matches("tally", manifest.Tally) || !File.Exists(Paths.TallyExe));

            CheckSpace(needDesktop, needTally);

            // A fresh, randomly named folder per run, so two runs never share downloads.
            var staging = Path.Combine(Path.GetTempPath(), "PeldaRia-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(staging);
            try
            {
                // Progress covers only what is fetched: with a 40 MB desktop zip and a 5 MB
                // connector, the connector starts at 40/45 of the bar.
                long total = (needDesktop ? manifest.Desktop.Bytes : 0) + (needTally ? manifest.Tally.Bytes : 0);
                long before = 0;
                string desktopZip = null, tallyFile = null;

                if (needDesktop)
                {
                    desktopZip = Path.Combine(staging, "bravara-desktop.zip");
                    Download(DesktopName, manifest.Desktop, desktopZip, before, total);
                    before += manifest.Desktop.Bytes;
                }
                if (needTally)
                {
                    tallyFile = Path.Combine(staging, "bravara-tally.exe");
                    Download(TallyName, manifest.Tally, tallyFile, before, total);
                }

                Directory.CreateDirectory(root);

                // Each chosen product is still installed when nothing was downloaded, so its
                // shortcuts and Apps & Features entry are written again.
                if (desktop) InstallDesktop(needDesktop ? desktopZip : null, state, waitForDesktopSeconds);
                if (tally) InstallTally(needTally ? tallyFile : null, state);

                // Past this point Cancel no longer stops anything.
                cancellable = false;

                // Runs whatever was skipped, so the chosen folder is noted even on a run
                // where neither product changed.
                CopySetup();
                using (var k = Registry.CurrentUser.CreateSubKey(Paths.SetupKey))
                    k.SetValue("InstallRoot", root);

                state.Save();
            }
            finally
            {
                // A leftover staging folder is a few megabytes; refusing to report the
                // install because of it would be the wrong way round.
                try { Directory.Delete(staging, true); } catch (Exception) { }
            }
        }

        // A product may only go into the folder the shop chose if doing so could not cost
        // them something they put there.
        void GuardFolder(State state, bool desktop)
        {
            var desktopDir = Paths.DesktopDir(root);
            if (!desktop || !Directory.Exists(desktopDir)) return;
            // A folder this Setup has recorded a version for is its own to replace.
            if (state.VersionOf("desktop") != null) return;
            if (File.Exists(Paths.DesktopExe(root))) return;              // take a laid-down folder over
            if (Directory.GetFileSystemEntries(desktopDir).Length == 0) return;   // empty is harmless to use
            throw new SetupException("The folder " + root + " already has other files in it. "
                + "Choose another install folder.");
        }

        // Says how much more is needed rather than how much there is, because "one
        // gigabyte free" leaves the reader to work out whether that is enough.
        void CheckSpace(bool desktop, bool tally)
        {
            var need = new System.Collections.Generic.Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            Action<string, long> add = (path, bytes) =>
            {
                var drive = Path.GetPathRoot(Path.GetFullPath(path));
                // Needs are summed per drive, so temp and install folders on the same volume must
                // fit together.
                long have; need[drive] = (need.TryGetValue(drive, out have) ? have : 0) + bytes;
            };
            if (desktop)
            {
                add(Path.GetTempPath(), manifest.Desktop.Bytes);
                // The unpacked size is what has to fit at once; when the manifest does not
                // give it, three times the download is assumed.
                add(root, manifest.Desktop.UnpackedBytes > 0 ? manifest.Desktop.UnpackedBytes : manifest.Desktop.Bytes * 3L);
            }
            if (tally)
            {
                add(Path.GetTempPath(), manifest.Tally.Bytes);
                add(Paths.TallyDir, manifest.Tally.Bytes);
            }
            foreach (var kv in need)
            {
                // 64 MB is kept free beyond the estimate. If 500 MB is needed and 520 MB free, the
                // message asks for about 44 MB more.
                const long slack = 64L * 1024 * 1024;
                long free;
                try { free = new DriveInfo(kv.Key).AvailableFreeSpace; }
                catch (Exception) { continue; }        // an unreadable volume is not a reason to refuse
                if (free < kv.Value + slack)
                    throw new SetupException("This computer’s disk is nearly full. Free up about " + Downloads.Megabytes(kv.Value + slack - free)
                        + " on " + kv.Key.TrimEnd('\\') + ", then try again.");
            }
        }

        void Download(string name, Entry entry, string target, long before, long total)
        {
            CheckCancelled();
            report("Connecting…", total > 0 ? (double)before / total : 0, true);
            var request = Downloads.Request(entry.Url);
            // A Cancel that arrives before this line is caught by the CheckCancelled just above or
            // the one in the read loop.
            current = request;   // published before the call, so a Cancel in Connecting… can see it
            long got = 0;
            try
            {
                using (var response = request.GetResponse())
                using (var source = response.GetResponseStream())
                using (var file = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                using (var sha = SHA256.Create())
                {
                    var buffer = new byte[65536];
                    // Starting a second back lets the first chunk be reported straight away;
                    // reports then come at most every 100 ms.
                    int lastReportAt = Environment.TickCount - 1000, read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        CheckCancelled();
                        sha.TransformBlock(buffer, 0, read, null, 0);
                        file.Write(buffer, 0, read);
                        got += read;

                        int now = Environment.TickCount;
                        // Subtraction, not comparison of raw values, keeps this right when
                        // TickCount wraps past int.MaxValue.
                        if (now - lastReportAt > 100)
                        {
                            lastReportAt = now;
                            report("Downloading " + name + "… " + Downloads.Megabytes(got) + " of " + Downloads.Megabytes(entry.Bytes),
                                total > 0 ? (double)(before + got) / total : 0, true);
                        }
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);

                    // The checksum is what proves this is the build being offered rather than
                    // whatever a cache somewhere between here and the server decided to return.
                    var digest = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                    // Size and hash must both match; a short, long or altered file is refused and
                    // left in staging to be deleted.
                    if (got != entry.Bytes || digest != entry.Sha256)
                        throw new SetupException("The download of " + name + " came through damaged, so it was not installed. "
                            + "Try again. If it keeps happening, try another internet connection.");
                }
            }
            catch (WebException)
            {
                CheckCancelled();   // an abort reads as a connection failure, which would mislabel it
                throw;
            }
            catch (IOException)
            {
                // Cancel closes the response underneath the copy, so a read that ends in a
                // stream-closed error is that, not a worn-out connection.
                CheckCancelled();
                throw;
            }
            finally
            {
                // Cleared whether the download ends, fails or is cancelled, so Cancel never aborts
                // a finished request.
                current = null;
            }
        }

        void InstallDesktop(string zip, State state, int waitSeconds)
        {
            var dir = Paths.DesktopDir(root);
            var exe = Paths.DesktopExe(root);

            if (zip != null)
            {
                var staging = Path.Combine(root, "Desktop.new");
                var previous = Path.Combine(root, "Desktop.old");
                // Leftovers from an interrupted earlier run are removed first so Extract and the
                // renames start clean.
                DeleteDirectory(staging);
                DeleteDirectory(previous);

                var unpacked = Extract(zip, staging);
                CheckCancelled();   // an unpack cancelled above must not still rename its folder over the live one

                WaitForDesktopToClose(waitSeconds);
                // From here nothing is downloaded and the movement is a few renames, so a
                // Cancel falling between these two lines would have nothing left to stop.
                cancellable = false;
                report("Installing Bravara for Windows…", -1, false);

                // The old folder is kept under another name until the new one is in place.
                // If renaming the unpacked build fails the product is back exactly as it
                // was, rather than half empty with no version that will start.
                if (Directory.Exists(dir))
                    while (true)
                    {
                        try { Directory.Move(dir, previous); break; }
                        catch (IOException)
                        {
                            if (!askRetry("Windows says a file in Bravara for Windows is still in use. "
                                + "Close Bravara, and any window showing its folder, then press Retry."))
                            {
                                DeleteDirectory(staging);
                                throw new OperationCanceledException();
                            }
                        }
                    }
                // If this rename fails, the old folder is moved back only when nothing took its
                // place.
                try { Directory.Move(unpacked, dir); }
                catch (Exception)
                {
                    if (Directory.Exists(previous) && !Directory.Exists(dir)) Directory.Move(previous, dir);
                    throw;
                }
                // Removed only after the new folder is live, so the previous build is never lost
                // before the swap.
                DeleteDirectory(previous);
                DeleteDirectory(staging);
            }
            else
            {
                // Nothing new to lay down; the running program is still given time to close
                // before its shortcuts are written again.
                for (int waited = 0; waited < waitSeconds * 1000 && Running.Desktop(root); waited += 500)
                    Thread.Sleep(500);
            }

            report("Adding Bravara for Windows to the Start menu…", -1, false);
            Shortcuts.Make(Paths.DesktopStartMenuShortcut, exe, "", dir, "Bravara for Windows, the billing till");
            Shortcuts.Make(Paths.DesktopDesktopShortcut, exe, "", dir, "Bravara for Windows, the billing till");

            using (var k = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey))
            {
                // Capped at int.MaxValue because EstimatedSize is a DWORD in kilobytes.
                int sizeKb = (int)Math.Min(int.MaxValue, FolderBytes(dir) / 1024);
                k.SetValue("DisplayName", DesktopName);
                k.SetValue("DisplayVersion", manifest.Desktop.Version);
                k.SetValue("Publisher", "DRANEVIA Private Limited");
                k.SetValue("DisplayIcon", exe);
                k.SetValue("InstallLocation", dir);
                k.SetValue("URLInfoAbout", "https://bravara.example");
                k.SetValue("EstimatedSize", sizeKb, RegistryValueKind.DWord);
                k.SetValue("UninstallString", "\"" + Paths.SetupCopy(root) + "\" /uninstall desktop");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            state.Set("desktop", manifest.Desktop);
            DesktopInstalled = true;
        }

        // Unpacks into a folder of its own so a partial download or a partial extract
        // can never be mistaken for a working build.
        string Extract(string zip, string staging)
        {
            report("Unpacking Bravara for Windows…", 0, true);
            // The trailing separator stops a sibling such as Desktop.newer from passing the prefix
            // test.
            var prefix = Path.GetFullPath(staging).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            try
            {
                using (var archive = ZipFile.OpenRead(zip))
                {
                    int total = archive.Entries.Count, done = 0;
                    foreach (var entry in archive.Entries)
                    {
                        CheckCancelled();
                        var target = Path.GetFullPath(Path.Combine(staging, entry.FullName));

                        // An entry that would land outside the staging folder is refused.
                        if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            throw ZipDamaged();

                        if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                            Directory.CreateDirectory(target);
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            entry.ExtractToFile(target, overwrite: true);
                        }
                        done++;
                        if (done % 40 == 0)
                            report("Unpacking Bravara for Windows… " + (done * 100 / total) + "%", (double)done / total, true);
                    }
                }
            }
            catch (InvalidDataException) { throw ZipDamaged(); }

            // The zip holds either Bravara.exe at its top or one folder containing it,
            // and reading which tells us how far in to take the product from.
            if (File.Exists(Path.Combine(staging, "Bravara.exe"))) return staging;
            var subfolders = Directory.GetDirectories(staging);
            if (subfolders.Length == 1 && File.Exists(Path.Combine(subfolders[0], "Bravara.exe"))) return subfolders[0];
            throw ZipDamaged();
        }

        static SetupException ZipDamaged()
        {
            return new SetupException("The download of " + DesktopName + " came through damaged, so it was not installed. Try again.");
        }

        void WaitForDesktopToClose(int seconds)
        {
            for (int waited = 0; waited < seconds * 1000 && Running.Desktop(root); waited += 500)
            {
                report("Waiting for Bravara to close…", -1, true);
                Thread.Sleep(500);
                CheckCancelled();   // not waiting out an install the user has stopped
            }

            // After the wait the user is asked to close it, because the app is what knows
            // about a bill that is half typed.
            while (Running.Desktop(root))
            {
                if (!askRetry("Bravara for Windows is open on this computer. Finish the bill you’re on, close Bravara, then press Retry."))
                    throw new OperationCanceledException();
            }
        }

        void InstallTally(string downloaded, State state)
        {
            if (downloaded != null)
            {
                // From here the copy below is retried rather than stopped.
                cancellable = false;

                // The running connector keeps its file locked, so it is stopped first.
                if (Running.Tally())
                {
                    report("Pausing the Tally connector while it’s updated…", -1, false);
                    Running.StopTally();
                }

                report("Installing the Tally connector…", -1, false);
                Directory.CreateDirectory(Paths.TallyDir);
                // The connector is not running or was stopped just above, so failures here are
                // mostly brief locks that retries outlast.
                CopyWithRetry(downloaded, Paths.TallyExe);
            }

            // Only a connector that already holds a refresh token is set up; an unpaired one is
            // left for pairing.
            TallyPaired = Tally.Paired();
            if (TallyPaired)
            {
                report("Starting the Tally connector…", -1, false);
                string output;
                bool ok = Tally.RunCommand("install", 120000, out output) == 0;
                if (!ok) throw new SetupException("The Tally connector was copied in but couldn’t finish setting itself up. " + Tally.LastLine(output));
            }

            // Registered whether or not anything was copied on this run.
            Tally.Register(manifest.Tally.Version, Paths.SetupCopy(root));
            state.Set("tally", manifest.Tally);
            TallyInstalled = true;
        }

        // The copy of this program that the uninstall string points at. It must live in
        // the install folder rather than wherever it was downloaded to, because a path
        // into the Downloads folder dies the moment the shop clears it out.
        void CopySetup()
        {
            var dest = Paths.SetupCopy(root);
            // Copying onto itself would fail on the open file, so a run from the install folder
            // skips it.
            if (Paths.Same(System.Windows.Forms.Application.ExecutablePath, dest)) return;
            try { File.Copy(System.Windows.Forms.Application.ExecutablePath, dest, true); }
            catch (IOException) { if (!File.Exists(dest)) throw; }
        }

        static void CopyWithRetry(string from, string to)
        {
            for (int attempt = 0; ; attempt++)
            {
                try { File.Copy(from, to, true); return; }
                catch (IOException)
                {
                    // Retries 20 times, 250 ms apart, about five seconds, before giving up with a
                    // message.
                    if (attempt >= 20)
                        throw new SetupException("The Tally connector is still running and Windows won’t let it be replaced. "
                            + "Right-click its icon by the clock, choose Quit, then try again.");
                    Thread.Sleep(250);
                }
            }
        }

        // Windows Search, antivirus and the file manager all open a folder to read it,
        // which makes Directory.Delete throw "cannot access file" on a folder that is not
        // in use by this product at all. A few retries turn a race into a non-event.
        public static void DeleteDirectory(string dir)
        {
            for (int attempt = 0; Directory.Exists(dir); attempt++)
            {
                try { Directory.Delete(dir, true); }
                catch (IOException) { if (attempt >= 8) throw; Thread.Sleep(250); }
                catch (UnauthorizedAccessException) { if (attempt >= 8) throw; Thread.Sleep(250); }
            }
        }

        static long FolderBytes(string dir)
        {
            long total = 0;
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                total += new FileInfo(f).Length;
            return total;
        }
    }
}
