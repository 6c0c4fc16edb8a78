/*
 * Starts the installer: narrows the DLL search, forces TLS 1.2 and turns the command line into
 * Options. It then runs the self-test, the uninstaller or the setup window, with a named mutex
 * stopping a second copy. Manifest turns the verified download list into Entry records, and
 * rejects the whole list if any required field is missing or malformed.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PeldaRia
{
    static class Program
    {
        public const string Version = "1.1.1";

        // Before anything else: load no DLL from anywhere a download can put one.
        const uint LOAD_LIBRARY_SEARCH_SYSTEM32  = 0x00000800;
        /// <summary>
        /// Together the flags limit searches to System32 and folders added with AddDllDirectory,
        /// leaving out the application folder.
        /// </summary>
        const uint LOAD_LIBRARY_SEARCH_USER_DIRS = 0x00000400;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetDefaultDllDirectories(uint directoryFlags);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr AddDllDirectory(string newDirectory);

        static void HardenDllSearch()
        {
            try
            {
                // If this returns false, the old search order stays and no folder is added.
                if (SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_SYSTEM32 | LOAD_LIBRARY_SEARCH_USER_DIRS))
                {
                    // The runtime's own DLLs live with the .NET Framework.
                    AddDllDirectory(RuntimeEnvironment.GetRuntimeDirectory().TrimEnd('\\'));
                }
            }
            catch (EntryPointNotFoundException)
            {
                // Windows 7 without KB2533623: System32 is still searched first.
            }
        }

        [STAThread]
        static int Main(string[] args)
        {
            HardenDllSearch();
            // Assignment replaces the process-wide protocol set, so later HttpWebRequests use TLS
            // 1.2 alone.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Options options;
            // Exit codes: 2 for a bad switch, 1 when another copy is open, 0 after the window
            // closes.
            try { options = Options.Parse(args); }
            catch (SetupException bad)
            {
                MessageBox.Show(bad.Message, "Bravara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 2;
            }

            // The self-test returns before the mutex is taken, so it runs even while the installer
            // is open.
            if (options.SelfTest) return SelfTest.Run(options);

            bool first;
            // Only the process that creates the name owns it. The Local\ prefix keeps the name per
            // session, so other signed-in users aren't blocked.
            var mutex = new Mutex(true, @"Local\PeldaRia", out first);
            if (!first)
            {
                MessageBox.Show("Bravara’s installer is already open. Finish there, or close it and try again.",
                                "Bravara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 1;
            }
            // The finally releases the mutex on every way out, including an exception from the
            // form.
            try
            {
                if (options.Mode == Mode.Uninstall) return Uninstaller.Run(options.Product);
                Application.Run(new SetupForm(options));
                return 0;
            }
            finally { mutex.ReleaseMutex(); mutex.Dispose(); }
        }
    }

    // Install comes first, so it is what a start without switches does.
    enum Mode { Install, Update, Uninstall }

    sealed class Options
    {
        public Mode Mode;
        public string Product;
        public bool SelfTest;
        public string SelfTestFile;
        public string ManifestSource = Downloads.ManifestUrl;

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                // Leading slashes and dashes are stripped, so /Update, -update, --UPDATE and a
                // bare update are the same switch. A later mode switch overrides an earlier one.
                var a = args[i].TrimStart('/', '-').ToLowerInvariant();
                var next = i + 1 < args.Length ? args[i + 1] : null;
                if (a == "uninstall" || a == "update")
                {
                    o.Mode = a == "update" ? Mode.Update : Mode.Uninstall;
                    // The next argument is consumed as the product before it is checked. So
                    // /uninstall DESKTOP gives Product desktop, and a missing argument gives null
                    // and then the error.
                    o.Product = next == null ? null : next.Trim().ToLowerInvariant(); i++;
                    if (o.Product != "desktop" && o.Product != "tally")
                        throw new SetupException("Tell the installer what to " + a + ": desktop or tally.");
                    if (o.Mode == Mode.Update && o.Product != "desktop")
                        throw new SetupException("Only Bravara for Windows updates itself this way. " +
                                                 "Run the installer again to update the Tally connector.");
                }
                else if (a == "selftest")
                {
                    o.SelfTest = true;
                    // The file is optional and is taken only when the next argument isn't a
                    // switch, so /selftest /manifest x leaves SelfTestFile null.
                    if (next != null && !next.StartsWith("/") && !next.StartsWith("-"))
                    { o.SelfTestFile = next; i++; }
                }
                else if (a == "manifest" && next != null) { o.ManifestSource = next; i++; }
            }
            // Unknown switches, and /manifest with nothing after it, are ignored.
            return o;
        }
    }

    sealed class SetupException : Exception { public SetupException(string message) : base(message) { } }

    // One downloadable thing, described by signed metadata.
    sealed class Entry
    {
        public string Version;
        public string File;       // path inside the bucket, downloads/...
        public string Sha256;     // lower-case hex
        public long Bytes;        // compressed
        /// <summary>
        /// Not validated; Number turns a missing or non-numeric value into 0.
        /// </summary>
        public long UnpackedBytes;

        public string Url { get { return Downloads.PublicUrl(File); } }

        /// <summary>
        /// A path passes when it is at most 200 characters, starts with downloads/, and each
        /// segment begins with a letter, digit, underscore or dash. For example,
        /// downloads/app/setup-1.zip passes, while downloads/.x and downloads/../x fail.
        /// </summary>
        public static bool SafePath(string path)
        {
            if (path == null || path.Length > 200) return false;
            if (!System.Text.RegularExpressions.Regex.IsMatch(path, @"^downloads/(?:[A-Za-z0-9_-][A-Za-z0-9._-]*/)*[A-Za-z0-9_-][A-Za-z0-9._-]*$"))
                return false;
            return Array.IndexOf(path.Split('/'), "..") < 0;
        }
    }

    // downloads/manifest.signed.json. The bucket is downloadable by anyone, so
    // every field here is checked before it is used for anything.
    sealed class Manifest
    {
        public string UpdatedAt;
        public Entry Setup, Desktop, Tally;

        /// <summary>
        /// An array, or text the serializer rejects with ArgumentException, ends in the same
        /// damaged-list error as a bad field.
        /// </summary>
        public static Manifest Parse(string json)
        {
            System.Collections.Generic.Dictionary<string, object> root;
            try { root = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(json)
                         as System.Collections.Generic.Dictionary<string, object>; }
            catch (ArgumentException) { root = null; }
            if (root == null) throw Damaged();

            return new Manifest
            {
                UpdatedAt = Text(root, "updatedAt"),
                Setup = ReadEntry(root, "setup", false),
                Desktop = ReadEntry(root, "desktop", true),
                Tally = ReadEntry(root, "tally", true)
            };
        }

        static Entry ReadEntry(System.Collections.Generic.Dictionary<string, object> root, string key, bool required)
        {
            object o;
            var d = root.TryGetValue(key, out o) ? o as System.Collections.Generic.Dictionary<string, object> : null;
            if (d == null) { if (required) throw Damaged(); return null; }
            // A missing hash becomes an empty string, which then fails the 64-hex-digit check
            // instead of throwing.
            var e = new Entry
            {
                Version = Text(d, "version"),
                File = Text(d, "file"),
                Sha256 = (Text(d, "sha256") ?? "").ToLowerInvariant(),
                Bytes = Number(d, "bytes"),
                UnpackedBytes = Number(d, "unpackedBytes")
            };
            if (string.IsNullOrEmpty(e.Version) || !Entry.SafePath(e.File) || e.Bytes <= 0 ||
                !System.Text.RegularExpressions.Regex.IsMatch(e.Sha256, "^[0-9a-f]{64}$")) throw Damaged();
            return e;
        }

        /// <summary>
        /// Any non-null value is turned into text, so a JSON number 3 reads as "3".
        /// </summary>
        static string Text(System.Collections.Generic.Dictionary<string, object> d, string key)
        { object o; return d.TryGetValue(key, out o) && o != null ? Convert.ToString(o) : null; }

        /// <summary>
        /// Missing, null or non-numeric values give 0, which ReadEntry rejects for Bytes; a string
        /// "12" converts to 12.
        /// </summary>
        static long Number(System.Collections.Generic.Dictionary<string, object> d, string key)
        {
            object o;
            if (!d.TryGetValue(key, out o) || o == null) return 0;
            try { return Convert.ToInt64(o); } catch (FormatException) { return 0; }
            catch (InvalidCastException) { return 0; }
        }

        static SetupException Damaged() { return new SetupException("Bravara’s list of downloads came through damaged. Try again in a few minutes."); }
    }
}
