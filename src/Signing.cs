/*
 * Verifies and reads the signed download list and locates what is installed. FetchManifest fetches
 * the envelope from a URL or a local file. Signing.Open base64-decodes its fields and checks an
 * ECDSA P-256 SHA-256 signature against the built-in key, and only the verified bytes reach
 * Manifest.Parse. Paths gives the install folders, shortcuts and registry keys, and State records
 * version and hash per item in a JSON file under the install root.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace PeldaRia
{
    static class Signing
    {
        // Base64 SubjectPublicKeyInfo of the key that signs the download list.
        public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEDNgILG816Hfw9/tNdwye2cjEYAjljz+pBRjbEbNKPb3rnfuXlyBFLSSqgtwKX158N5RHGKx6Y2/X1us0UBoMyQ==";
        const int EcdsaP256PublicMagic = 0x31534345;   // "ECS1"
        /// <summary>
        /// Matched byte for byte against the start of the decoded key; the 64 bytes after it are
        /// copied out as the X and Y coordinates.
        /// </summary>
        static readonly byte[] SpkiPrefix = {
            0x30,0x59,0x30,0x13,0x06,0x07,0x2a,0x86,0x48,0xce,0x3d,0x02,0x01,0x06,0x08,0x2a,
            0x86,0x48,0xce,0x3d,0x03,0x01,0x07,0x03,0x42,0x00,0x04
        };

        /// <summary>
        /// Every failure in Open, and a missing list in FetchManifest, produce this one message, so
        /// the user sees no difference between a damaged envelope and a bad signature.
        /// </summary>
        public static SetupException Unchecked()
        { return new SetupException("The update couldn’t be checked. Bravara will try again later."); }

        /// <summary>
        /// The envelope is a JSON object whose manifest and sig fields are base64 strings. The
        /// decoded manifest bytes are returned only after the signature over exactly those bytes
        /// verifies.
        /// </summary>
        public static byte[] Open(string envelope, string publicKey)
        {
            System.Collections.Generic.Dictionary<string, object> o = null;
            try { o = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(envelope)
                      as System.Collections.Generic.Dictionary<string, object>; }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            object m, s;
            // A field that is a number or a nested object fails just like a missing one.
            if (o == null || !o.TryGetValue("manifest", out m) || !o.TryGetValue("sig", out s) || !(m is string) || !(s is string))
                throw Unchecked();

            byte[] manifest, sig;
            try { manifest = Convert.FromBase64String((string)m); sig = Convert.FromBase64String((string)s); }
            catch (FormatException) { throw Unchecked(); }
            if (manifest.Length == 0 || !Verify(manifest, sig, publicKey)) throw Unchecked();
            return manifest;
        }

        /// <summary>
        /// The signature must be the raw 64-byte form, r followed by s at 32 bytes each, as
        /// ECDsaCng expects. A DER-encoded signature or any other length returns false before the
        /// key is imported.
        /// </summary>
        public static bool Verify(byte[] data, byte[] signature, string publicKey)
        {
            if (signature == null || signature.Length != 64) return false;
            // Import returns null for a key string it can't use, so a bad key yields false rather
            // than an exception.
            using (var key = Import(publicKey)) {
                if (key == null) return false;
                // VerifyData hashes the data with SHA-256 itself; a CryptographicException counts
                // as a failed check.
                using (var ecdsa = new ECDsaCng(key))
                    try { return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256); }
                    catch (CryptographicException) { return false; }
            }
        }

        public static bool Usable(string publicKey)
        {
            var key = Import(publicKey);
            if (key == null) return false;
            key.Dispose(); return true;
        }

        /// <summary>
        /// Rebuilds the key by hand. The decoded bytes must be the fixed prefix plus 64 coordinate
        /// bytes, which are rewrapped as a CNG ECC public blob; a base64 or import error gives
        /// null.
        /// </summary>
        static CngKey Import(string publicKey)
        {
            byte[] spki;
            try { spki = Convert.FromBase64String(publicKey); } catch (FormatException) { return null; }

            // Exactly an uncompressed P-256 SubjectPublicKeyInfo; nothing else is accepted.
            if (spki.Length != SpkiPrefix.Length + 64) return null;
            for (int i = 0; i < SpkiPrefix.Length; i++) if (spki[i] != SpkiPrefix[i]) return null;

            // Blob layout: bytes 0 to 3 hold the magic, 4 to 7 the coordinate length 32, and 8 to
            // 71 X then Y, so 8 + 64 = 72 bytes.
            var blob = new byte[72];
            BitConverter.GetBytes(EcdsaP256PublicMagic).CopyTo(blob, 0);
            BitConverter.GetBytes(32).CopyTo(blob, 4);
            Buffer.BlockCopy(spki, SpkiPrefix.Length, blob, 8, 64);
            try { return CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob); }
            catch (CryptographicException) { return null; }
        }
    }

    static class Downloads
    {
        // The storage bucket. These objects are reachable on their own link, so nothing
        // below counts until its signature checks out.
        public const string Bucket = "garvonex-retail.firebasestorage.app";
        public const string ManifestPath = "downloads/manifest.signed.json";

        /// <summary>
        /// The whole path is percent-encoded as one object name, so downloads/manifest.signed.json
        /// appears as downloads%2Fmanifest.signed.json. alt=media asks for the file's contents
        /// rather than its metadata.
        /// </summary>
        public static string PublicUrl(string path)
        {
            return "https://firebasestorage.googleapis.com/v0/b/" + Bucket + "/o/" + Uri.EscapeDataString(path) + "?alt=media";
        }

        public static string ManifestUrl { get { return PublicUrl(ManifestPath); } }

        /// <summary>
        /// Timeout (30 s) bounds getting the response and ReadWriteTimeout (60 s) bounds each read
        /// from the stream. NoCacheNoStore keeps a cached copy from being used.
        /// </summary>
        public static HttpWebRequest Request(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "PeldaRia/" + Program.Version;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 60000;
            request.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
            // When a proxy is configured it is given the signed-in user's credentials, so a proxy
            // that asks for them can let the request through.
            if (request.Proxy != null) request.Proxy.Credentials = CredentialCache.DefaultCredentials;
            return request;
        }

        public static Manifest FetchManifest(string source)
        {
            string envelopeJson;
            if (!source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                envelopeJson = System.IO.File.ReadAllText(source);
            else
            {
                var request = Request(source);
                try
                {
                    using (var response = request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        envelopeJson = reader.ReadToEnd();
                }
                catch (WebException failure) {
                    // A list that isn't there comes back as 404.
                    var failed = failure.Response as HttpWebResponse;
                    // Only 404 is turned into the could-not-check error; every other web failure,
                    // timeouts included, is rethrown unchanged by the bare throw.
                    if (failed != null && failed.StatusCode == HttpStatusCode.NotFound) throw Signing.Unchecked();
                    throw;
                }
            }
            // Verify the raw text before parsing any of it.
            return Manifest.Parse(Encoding.UTF8.GetString(Signing.Open(envelopeJson, Signing.PublicKey)));
        }

        /// <summary>
        /// Uses binary megabytes rounded to the nearest whole one: 1,048,575 bytes is less than 1
        /// MB, and 5,500,000 bytes is about 5.25 and shows 5 MB. Math.Round sends halves to even,
        /// so exactly 2.5 MB shows 2 MB.
        /// </summary>
        public static string Megabytes(long bytes)
        {
            if (bytes < 1024 * 1024) return "less than 1 MB";
            return Math.Round(bytes / (1024.0 * 1024.0)).ToString("0") + " MB";
        }
    }

    static class Paths
    {
        public const string UninstallBase = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        public const string DesktopKey = UninstallBase + "BravaraDesktop";
        public const string TallyKey = UninstallBase + "BravaraTallyConnector";
        /// <summary>
        /// Kept under HKEY_CURRENT_USER; its InstallRoot value is what SavedRoot reads.
        /// </summary>
        public const string SetupKey = @"Software\Bravara\Setup";

        static string LocalAppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }

        /// <summary>Where the desktop app goes by default.</summary>
        public static string DefaultRoot { get { return Path.Combine(LocalAppData, "Programs", "Bravara"); } }

        /// <summary>Where the desktop app was installed, as saved in the registry; null if
        /// nothing was saved.</summary>
        public static string SavedRoot
        {
            get
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(SetupKey))
                {
                    // A missing key, a non-string value and an empty string all count as nothing
                    // saved.
                    var saved = key == null ? null : key.GetValue("InstallRoot") as string;
                    return string.IsNullOrEmpty(saved) ? null : saved;
                }
            }
        }

        public static string Root { get { return SavedRoot ?? DefaultRoot; } }
        public static string DesktopDir(string root) { return Path.Combine(root, "Desktop"); }
        public static string DesktopExe(string root) { return Path.Combine(DesktopDir(root), "Bravara.exe"); }
        public static string SetupCopy(string root) { return Path.Combine(root, "PeldaRia.exe"); }
        public static string StateFile(string root) { return Path.Combine(root, "installed.json"); }

        /// <summary>
        /// Fixed under local app data; unlike the desktop root, it is never read from the registry.
        /// </summary>
        public static string TallyDir { get { return Path.Combine(LocalAppData, "Bravara Tally Connector"); } }
        public static string TallyExe { get { return Path.Combine(TallyDir, "bravara-tally.exe"); } }
        public static string TallyConfig { get { return Path.Combine(TallyDir, "config.json"); } }

        static string Programs { get { return Environment.GetFolderPath(Environment.SpecialFolder.Programs); } }
        static string UserDesktop { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }

        public static string DesktopStartMenuShortcut { get { return Path.Combine(Programs, "Bravara.lnk"); } }
        public static string DesktopDesktopShortcut { get { return Path.Combine(UserDesktop, "Bravara.lnk"); } }
        public static string TallyStartMenuShortcut { get { return Path.Combine(Programs, "Bravara Tally Connector.lnk"); } }
        public static string TallyStartupShortcut
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                                      "Bravara Tally Connector.lnk"); }
        }
        public static string TallySyncShortcut { get { return Path.Combine(UserDesktop, "Sync Bravara to Tally.lnk"); } }

        /// <summary>
        /// Both paths are made absolute and lose trailing backslashes before a case-insensitive
        /// compare, so C:\App\ and c:\app count as the same.
        /// </summary>
        public static bool Same(string a, string b)
        {
            var fa = Path.GetFullPath(a).TrimEnd('\\');
            var fb = Path.GetFullPath(b).TrimEnd('\\');
            return string.Equals(fa, fb, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Full System32 paths, so neither program is found through PATH or the current folder.
        /// </summary>
        public static string Cmd { get { return Path.Combine(Environment.SystemDirectory, "cmd.exe"); } }
        public static string Ping { get { return Path.Combine(Environment.SystemDirectory, "PING.EXE"); } }

        /// <summary>True for anywhere under the signed-in user's own profile.</summary>
        public static bool InProfile(string path)
        {
            var profile = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(profile, StringComparison.OrdinalIgnoreCase);
        }
    }

    // What is actually on this machine. Version numbers alone cannot tell two
    // different builds of the same version apart.
    sealed class State
    {
        readonly string path;
        /// <summary>
        /// Top-level keys are item ids, each mapping to an object with version, sha256 and
        /// installedAt.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, object> data;

        State(string path, System.Collections.Generic.Dictionary<string, object> data)
        { this.path = path; this.data = data; }

        /// <summary>
        /// Any error reading or parsing, or a file that isn't a JSON object, yields an empty state,
        /// so everything then looks not installed.
        /// </summary>
        public static State Load(string root)
        {
            var path = Paths.StateFile(root);
            System.Collections.Generic.Dictionary<string, object> data = null;
            try
            {
                if (System.IO.File.Exists(path))
                    data = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(
                        System.IO.File.ReadAllText(path)) as System.Collections.Generic.Dictionary<string, object>;
            }
            catch (Exception) { }
            return new State(path, data ?? new System.Collections.Generic.Dictionary<string, object>());
        }

        System.Collections.Generic.Dictionary<string, object> Item(string id)
        {
            object v; if (!data.TryGetValue(id, out v)) return null;
            return v as System.Collections.Generic.Dictionary<string, object>;
        }

        public string VersionOf(string id) { var d = Item(id); object v; return d != null && d.TryGetValue("version", out v) ? Convert.ToString(v) : null; }
        /// <summary>
        /// Version and hash must both match. A stored 2.0 with a different sha256 gives false, so a
        /// rebuilt 2.0 counts as not installed.
        /// </summary>
        public bool Matches(string id, Entry entry)
        {
            var d = Item(id); object v, h;
            return d != null && d.TryGetValue("version", out v) && Convert.ToString(v) == entry.Version &&
                   d.TryGetValue("sha256", out h) && Convert.ToString(h) == entry.Sha256;
        }
        /// <summary>
        /// Replaces the item's whole record and stamps installedAt in UTC round-trip form; nothing
        /// reaches disk until Save.
        /// </summary>
        public void Set(string id, Entry entry)
        {
            data[id] = new System.Collections.Generic.Dictionary<string, object>
            { {"version", entry.Version}, {"sha256", entry.Sha256}, {"installedAt", DateTime.UtcNow.ToString("o")} };
        }
        public void Remove(string id) { data.Remove(id); }
        public bool Empty { get { return data.Count == 0; } }

        /// <summary>
        /// Creates the root folder if needed and overwrites the file as UTF-8 without a byte-order
        /// mark.
        /// </summary>
        public void Save()
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(data),
                                        new UTF8Encoding(false));
        }
    }
}
