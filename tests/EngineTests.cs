using System;
using System.IO;
using System.Net;
using Microsoft.Win32;
using Xunit;

namespace PeldaRia.Tests
{
    // The install behind the signature check: the list parsed as SetupForm gets it once
    // verified, and the real Engine run on it against the storage stand-in.
    public class EngineTests : OnACleanMachine
    {
        /// <summary>
        /// Reads the state file the Engine writes for the root; tests search its text for versions
        /// and hashes rather than parsing it.
        /// </summary>
        static string Installed(string root) { return File.ReadAllText(Paths.StateFile(root)); }

        /// <summary>
        /// Returns null when the key is absent, so a check against a missing key fails as a wrong
        /// value rather than as an exception.
        /// </summary>
        static object Value(string key, string name)
        {
            using (var k = Registry.CurrentUser.OpenSubKey(key)) return k == null ? null : k.GetValue(name);
        }

        [Fact]
        public void InstallsBothProductsAndAgainDownloadsNothing()
        {
            var list = Given.List(storage, "0.1.1");
            var engine = For(list, root);
            // Both products are chosen with no wait; on a fresh machine the connector is expected
            // to be unpaired.
            engine.Run(true, true, 0);

            Assert.True(engine.DesktopInstalled && engine.TallyInstalled && !engine.TallyPaired);
            Assert.Equal("Bravara 0.1.1", File.ReadAllText(Paths.DesktopExe(root)));
            Assert.True(File.Exists(Paths.TallyExe));
            var state = Installed(root);
            Assert.Contains("\"version\":\"0.1.1\"", state);
            Assert.Contains("\"version\":\"1.4.1\"", state);
            Assert.Contains(Manifest.Parse(list).Desktop.Sha256, state);
            Assert.Equal("0.1.1", Value(Paths.DesktopKey, "DisplayVersion"));
            Assert.Equal("1.4.1", Value(Paths.TallyKey, "DisplayVersion"));
            Assert.Equal(root, Value(Paths.SetupKey, "InstallRoot"));
            Assert.True(File.Exists(Paths.SetupCopy(root)));
            // The shortcuts are deleted so the second run has to make them again for the final
            // check to pass.
            foreach (var lnk in new[] { Paths.DesktopStartMenuShortcut, Paths.DesktopDesktopShortcut, Paths.TallyStartMenuShortcut })
            {
                Assert.True(File.Exists(lnk), lnk);
                File.Delete(lnk);
            }

            // Once paired, the connector is set up by its own install command.
            File.WriteAllText(Paths.TallyConfig, "{\"refreshToken\":\"t\"}");
            // Counted before the second run: with the same list and everything already in place,
            // an unchanged count means the Engine downloaded nothing.
            int requests = server.Requests;
            engine = For(list, root);
            engine.Run(true, true, 0);

            Assert.Equal(requests, server.Requests);
            Assert.True(engine.TallyPaired);
            Assert.Contains("install", File.ReadAllText(Paths.TallyDir + ".log"));
            Assert.True(File.Exists(Paths.DesktopStartMenuShortcut) && File.Exists(Paths.TallyStartMenuShortcut));
        }

        [Fact]
        public void UpdateReplacesTheOldBuildWhole()
        {
            For(Given.List(storage, "0.1.1"), root).Run(true, false, 0);
            // A wait of 30 is what SetupForm passes in update mode.
            For(Given.List(storage, "0.2.0"), root).Run(true, false, 30);

            Assert.Equal("Bravara 0.2.0", File.ReadAllText(Paths.DesktopExe(root)));
            var files = Array.ConvertAll(Directory.GetFiles(Paths.DesktopDir(root)), Path.GetFileName);
            Array.Sort(files, StringComparer.Ordinal);
            // Only the new build's two files remain, so nothing of 0.1.1, such as 0.1.1.txt,
            // survives the swap.
            Assert.Equal(new[] { "0.2.0.txt", "Bravara.exe" }, files);
            Assert.False(Directory.Exists(Path.Combine(root, "Desktop.old")) || Directory.Exists(Path.Combine(root, "Desktop.new")));
            Assert.Contains("\"version\":\"0.2.0\"", Installed(root));
            Assert.Equal("0.2.0", Value(Paths.DesktopKey, "DisplayVersion"));
        }

        [Fact]
        public void DamagedDownloadsAreRefusedAndNothingIsLaidDown()
        {
            var list = Given.List(storage, "0.1.1");
            // Swaps in a 64-character hash that does not match the zip, so the download is refused
            // on its checksum.
            var wrongHash = list.Replace(Manifest.Parse(list).Desktop.Sha256, new string('0', 64));
            var refused = Assert.Throws<SetupException>(() => For(wrongHash, root).Run(true, false, 0));
            Assert.Contains("came through damaged", refused.Message);

            // An extra zip entry whose relative path climbs out of the build folder is refused the
            // same way, and nothing is written outside the root or to the desktop folder.
            refused = Assert.Throws<SetupException>(() => For(Given.List(storage, "0.1.1", "../outside.txt"), root).Run(true, false, 0));
            Assert.Contains("came through damaged", refused.Message);
            Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
            Assert.False(Directory.Exists(Paths.DesktopDir(root)));
        }

        [Fact]
        public void FoldersThatCouldCostTheShopAreRefused()
        {
            var list = Given.List(storage, "0.1.1");
            Directory.CreateDirectory(Paths.DesktopDir(root));
            File.WriteAllText(Path.Combine(Paths.DesktopDir(root), "letter.doc"), "mine");
            var refused = Assert.Throws<SetupException>(() => For(list, root).Run(true, false, 0));
            Assert.Contains("already has other files", refused.Message);

            // A folder under the temp path rather than inside the user's profile.
            var outside = Path.Combine(Path.GetTempPath(), "Bravara-" + Guid.NewGuid().ToString("N"));
            refused = Assert.Throws<SetupException>(() => For(list, outside).Run(true, false, 0));
            Assert.Contains("inside your own user folder", refused.Message);
            // No request reached the server, so both folder refusals come before any download.
            Assert.Equal(0, server.Requests);
        }

        [Fact]
        public void CancelDuringADownloadLeavesTheLiveFolderAsItWas()
        {
            For(Given.List(storage, "0.1.1"), root).Run(true, false, 0);
            // A build big enough that its download is still going when Cancel comes.
            var list = Given.List(storage, "0.2.0", "Bravara/big.bin", 8 << 20);
            Engine engine = null;
            // The engine variable is declared first so the callback can reach it; the callback
            // cancels on the first status that starts with Downloading.
            engine = For(list, root, (status, progress, cancellable) => { if (status.StartsWith("Downloading")) engine.Cancel(); });

            Assert.Throws<OperationCanceledException>(() => engine.Run(true, false, 0));
            Assert.Equal("Bravara 0.1.1", File.ReadAllText(Paths.DesktopExe(root)));
            Assert.Contains("\"version\":\"0.1.1\"", Installed(root));
        }

        [Fact]
        public void AMissingDownloadReadsAsNotThere()
        {
            var list = Given.List(storage, "0.1.1");
            File.Delete(Path.Combine(storage, Downloads.Bucket, Manifest.Parse(list).Desktop.File));
            var missing = Assert.Throws<WebException>(() => For(list, root).Run(true, false, 0));
            Assert.Equal("Bravara’s download isn’t there right now. Try again in a few minutes.", Errors.Friendly(missing, root));
        }
    }
}
