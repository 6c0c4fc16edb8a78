using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PeldaRia {
  // Checks what can be checked without a server: signing, manifest parsing,
  // the names of the setup files, the system tools and folders the installer
  // uses, and unpacking. Writes a report to the temp folder and fails loudly --
  // a silent exit 0 would look identical to a pass.
  internal static class SelfTest {
    // A manifest as the Worker serves one, and a signature over exactly these
    // bytes made in Node with a test key.
    private const string Sample = "{\"updatedAt\":\"2026-11-01T00:00:00.000Z\",\"setup\":{\"version\":\"1.1.0\",\"file\":\"downloads/setup/PeldaRia-1.1.0.exe\",\"sha256\":\"0000000000000000000000000000000000000000000000000000000000000000\",\"bytes\":40960},\"tallySetup\":{\"version\":\"1.1.0\",\"file\":\"downloads/setup/BravaraTallySetup-1.1.0.exe\",\"sha256\":\"0000000000000000000000000000000000000000000000000000000000000000\",\"bytes\":40960},\"desktop\":{\"version\":\"0.1.1\",\"file\":\"downloads/desktop/bravara-desktop-0.1.1.zip\",\"sha256\":\"0000000000000000000000000000000000000000000000000000000000000000\",\"bytes\":167772160,\"unpackedBytes\":331350016},\"tally\":{\"version\":\"1.4.1\",\"file\":\"downloads/tally/bravara-tally-1.4.1.exe\",\"sha256\":\"0000000000000000000000000000000000000000000000000000000000000000\",\"bytes\":73400320},\"android\":{\"version\":\"0.2.6-dev\",\"file\":\"downloads/android/bravara-shop-dev.apk\",\"sha256\":\"0000000000000000000000000000000000000000000000000000000000000000\",\"bytes\":60576002,\"note\":\"Development build\"}}";
    private const string Zeros = "0000000000000000000000000000000000000000000000000000000000000000";
    private const string TestKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEQHhKbKQTVhQ9IlDbLJxQWDXCSfOJTE24k/0hBvO/UalbR0TotgUJMWQZNBk1H+E+ugphUnqd/O9WyOLtLy27Mw==";
    private const string TestSig = "XPVR+BLbjzpVd9q/wW/uIakHYEd73hUls6XwJQC7cIDrSItZCnSZk8cvxYW9fG6meBpAujQBIA+sTmpcPCiO6g==";

    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int processId);

    private static string Envelope(string manifest, string sig) {
      Dictionary<string, object> envelope = new Dictionary<string, object>();
      // The manifest goes into the envelope as Base64 of its UTF-8 bytes, so its exact bytes
      // survive inside the JSON.
      envelope["manifest"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(manifest));
      envelope["sig"] = sig;
      envelope["keyId"] = "test";
      return new JavaScriptSerializer().Serialize(envelope);
    }

    /// <summary>
    /// Counts as refused only when a SetupException is thrown; any other exception escapes to the
    /// caller, and returning normally counts as accepted.
    /// </summary>
    private static bool Refused(Action open) {
      try { open(); return false; }
      catch (SetupException) { return true; }
    }

    public static int Run(Options options) {
      StringBuilder log = new StringBuilder();
      bool ok = true;
      // Any single failed check clears ok for good, so the report ends in FAILED and the exit code
      // is 1.
      Action<bool, string> check = delegate(bool passed, string what) {
        log.AppendLine((passed ? "ok    " : "FAIL  ") + what);
        if (!passed) ok = false;
      };

      log.AppendLine("Peldaria " + Program.Version + " self-test");

      // Signing: a manifest signed in Node with the test key must verify here,
      // byte for byte, and anything else must be refused.
      try {
        string signed = Envelope(Sample, TestSig);

        byte[] opened = Signing.Open(signed, TestKey);
        // The bytes must come back identical to Sample, because the signature covers these exact
        // bytes and any re-encoding would break it.
        check(Encoding.UTF8.GetString(opened) == Sample, "a manifest signed in Node verifies here, and its exact bytes come back");
        Manifest parsed = Manifest.Parse(Encoding.UTF8.GetString(opened));
        check(parsed.Setup != null && parsed.Setup.Version == "1.1.0", "the signed manifest parses, setup " + (parsed.Setup == null ? "missing" : parsed.Setup.Version + " " + parsed.Setup.Url));
        check(parsed.Desktop.Version == "0.1.1" && parsed.Tally.Version == "1.4.1",
          "desktop " + parsed.Desktop.Version + ", tally " + parsed.Tally.Version);
        check(parsed.Setup.Url == "https://firebasestorage.googleapis.com/v0/b/garvonex-retail.firebasestorage.app/o/downloads%2Fsetup%2FPeldaRia-1.1.0.exe?alt=media", "the versioned setup is fetched from the bucket");

        // The envelope and signature are unchanged and only the key differs, so this proves that
        // verification depends on the key given.
        check(Refused(delegate { Signing.Open(signed, Signing.PublicKey); }),
          "the same manifest is refused under Bravara's key, which did not sign it");
        // Only the manifest bytes change and the old signature stays, so a pass shows the
        // signature covers the content.
        check(Refused(delegate { Signing.Open(Envelope(Sample.Replace("1.4.1", "9.9.9"), TestSig), TestKey); }),
          "a manifest changed after signing is refused");
        byte[] tampered = Convert.FromBase64String(TestSig);
        // Flipping one bit of the signature's eleventh byte keeps the length and encoding valid,
        // so the refusal has to come from verification and not from a malformed input.
        tampered[10] ^= 0x01;
        check(Refused(delegate { Signing.Open(Envelope(Sample, Convert.ToBase64String(tampered)), TestKey); }),
          "a damaged signature is refused");
        // Things that are not a signed manifest at all.
        check(Refused(delegate { Signing.Open(Envelope(Sample, ""), TestKey); }), "a missing signature is refused");
        check(Refused(delegate { Signing.Open(Sample, TestKey); }), "a plain, unsigned manifest is refused");
        check(Refused(delegate { Signing.Open("<html>Not found</html>", TestKey); }), "a page that is not a manifest is refused");

        check(Signing.Usable(Signing.PublicKey) && Signing.Usable(TestKey), "Bravara's own key reads as a P-256 key");
        // Changing four Base64 characters inside the key's coordinates keeps the encoding readable
        // but moves the point off the curve.
        check(!Signing.Usable(TestKey.Replace("QHhK", "AAAA")), "a key that is not a point on the curve is refused");
      } catch (Exception e) {
        check(false, "signing: " + e.GetType().Name + ": " + e.Message);
      }

      // A manifest file given for the self-test: a signed one is verified with
      // Bravara's key, an unsigned one is only parsed.
      if (options.SelfTestFile != null) {
        try {
          string file = File.ReadAllText(options.SelfTestFile);
          bool wasSigned = file.Contains("\"sig\"");
          Manifest published = wasSigned
            ? Manifest.Parse(Encoding.UTF8.GetString(Signing.Open(file, Signing.PublicKey)))
            : Manifest.Parse(file);
          check(true, (wasSigned ? "signed manifest verified with Bravara's key and parsed (" : "unsigned manifest parsed, not verified (") + options.SelfTestFile + "), updated " + published.UpdatedAt);
          check(published.Setup != null, "setup " + (published.Setup == null ? "missing" : published.Setup.Version + " " + published.Setup.Url));
          check(true, "desktop " + published.Desktop.Version + ", " + Downloads.Megabytes(published.Desktop.Bytes) + ", " + published.Desktop.Url);
          check(true, "tally " + published.Tally.Version + ", " + Downloads.Megabytes(published.Tally.Bytes) + ", " + published.Tally.Url);
        } catch (Exception e) { check(false, "manifest " + options.SelfTestFile + ": " + e.Message); }
      }

      // The refusals that keep a wrong manifest from installing something.
      check(Refused(delegate {
        // The bad hash is put only into the tally entry, picked out by its byte count 73400320, so
        // every other entry stays valid and the refusal can only come from the hash check.
        Manifest.Parse(Sample.Replace(Zeros + "\",\"bytes\":73400320", "not-a-hash\",\"bytes\":73400320"));
      }), "a manifest with a bad hash is refused");
      check(Refused(delegate { Manifest.Parse(Sample.Replace("downloads/tally/bravara-tally-1.4.1.exe", "https://example.com/x.exe")); }),
        "a manifest naming a full address is refused");
      check(Refused(delegate { Manifest.Parse(Sample.Replace("downloads/tally/bravara-tally-1.4.1.exe", "downloads/../x.exe")); }),
        "a manifest naming a path out of downloads/ is refused");

      check(Downloads.ManifestUrl == "https://firebasestorage.googleapis.com/v0/b/garvonex-retail.firebasestorage.app/o/downloads%2Fmanifest.signed.json?alt=media",
        "manifest address " + Downloads.ManifestUrl);

      // Two files, and only the Tally one installs the connector. A browser
      // that cannot overwrite BravaraTallySetup.exe saves the second copy as
      // "BravaraTallySetup (1).exe", which must tick the Tally connector just as
      // the unrenamed file does.
      check(!SetupForm.WantsTally("PeldaRia.exe"), "PeldaRia.exe ticks Bravara for Windows");
      check(SetupForm.WantsTally("BravaraTallySetup.exe"), "BravaraTallySetup.exe ticks the Tally connector");
      check(SetupForm.WantsTally("BravaraTallySetup (1).exe"), "a browser's renamed copy still ticks the Tally connector");
      check(SetupForm.WantsTally("BravaraTallySetup-1.1.0.exe") && !SetupForm.WantsTally("PeldaRia-1.1.0.exe"),
        "the versioned names tick the same");

      check((ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) != 0, "TLS 1.2 on");
      // cmd.exe must resolve inside the system directory, not merely be found somewhere on the
      // search path.
      check(Paths.Cmd.StartsWith(Environment.SystemDirectory, StringComparison.OrdinalIgnoreCase) && File.Exists(Paths.Cmd),
        "cmd.exe from " + Paths.Cmd);
      check(File.Exists(Paths.Ping), "ping from " + Paths.Ping);

      // The default folder is under the profile, where a user without admin
      // rights may write; folders outside it must be told apart.
      check(Paths.InProfile(Paths.DefaultRoot), "the default folder is inside this user's profile");
      // The profile path with "x" added shares its prefix but is a different folder, so InProfile
      // must not rely on a plain prefix match.
      check(!Paths.InProfile(@"C:\Bravara") && !Paths.InProfile(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "x\\Bravara"),
        "folders outside the profile are told apart");

      // Unpacking: a round trip through DeflateStream in memory.
      try {
        byte[] raw = Encoding.UTF8.GetBytes(Sample);
        MemoryStream packed = new MemoryStream();
        // leaveOpen is true so that disposing the compressor flushes the final block without
        // closing packed, which is read back next.
        using (System.IO.Compression.DeflateStream deflate = new System.IO.Compression.DeflateStream(packed, System.IO.Compression.CompressionMode.Compress, true)) {
          deflate.Write(raw, 0, raw.Length);
        }
        // The stream must be rewound, or the decompressor starts at the end and reads nothing.
        packed.Position = 0;
        MemoryStream back = new MemoryStream();
        using (System.IO.Compression.DeflateStream inflate = new System.IO.Compression.DeflateStream(packed, System.IO.Compression.CompressionMode.Decompress)) {
          inflate.CopyTo(back);
        }
        check(Encoding.UTF8.GetString(back.ToArray()) == Sample, "unzipping still works with the narrowed DLL search");
      } catch (Exception e) { check(false, "unzipping: " + e.GetType().Name + ": " + e.Message); }
      log.AppendLine("      install folder " + Paths.Root);
      log.AppendLine("      connector folder " + Paths.TallyDir);
      log.AppendLine("      running from " + Application.ExecutablePath);
      log.AppendLine(ok ? "passed" : "FAILED");

      string report = Path.Combine(Path.GetTempPath(), "PeldaRia-selftest.txt");
      // UTF-8 is written without a byte order mark, so the report begins directly with its text.
      File.WriteAllText(report, log.ToString(), new UTF8Encoding(false));
      // A Windows Forms program has no console of its own; -1 attaches to the parent's console if
      // there is one, and the report file is written either way.
      if (AttachConsole(-1)) Console.Out.Write(Environment.NewLine + log);
      // Exit code 0 only when every check passed, otherwise 1.
      return ok ? 0 : 1;
    }
  }
}
