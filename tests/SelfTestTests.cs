/*
 * Runs the built PeldaRia.exe with /selftest under mono through Given.Start. It checks the exit
 * code and the report written to PeldaRia-selftest.txt in the temp folder, which must also appear
 * in the console output. One test expects a pass, both with no file and with an unsigned list. The
 * other expects a list signed with the self-test's own key to fail.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

namespace PeldaRia.Tests
{
    // /selftest, run as a user runs it: the built program, from its output folder.
    public class SelfTestTests
    {
        static string SelfTest(string arguments, int exitCode)
        {
            using (var run = Given.Start(Path.Combine(Given.Here, "PeldaRia.exe"), "/selftest " + arguments))
            {
                // Output is read to the end before waiting, so the program is never left blocked
                // writing to a full pipe.
                var console = run.StandardOutput.ReadToEnd();
                Assert.True(run.WaitForExit(60000));
                var report = File.ReadAllText(Path.Combine(Path.GetTempPath(), "PeldaRia-selftest.txt"));
                Assert.Contains(report, console);
                Assert.Equal(exitCode, run.ExitCode);
                return report;
            }
        }

        [Fact]
        public void PassesAndReportsTheListItIsGiven()
        {
            Assert.EndsWith("passed" + Environment.NewLine, SelfTest("", 0));

            // Named from the output folder: a word after /selftest that starts with / is a switch.
            var list = "manifest.json";
            // The list goes into the output folder, the program's working directory, so the bare
            // file name resolves; its downloads go into a fresh storage folder.
            File.WriteAllText(Path.Combine(Given.Here, list), Given.List(Given.Folder(), "0.1.1"));
            var report = SelfTest(list, 0);
            Assert.Contains("ok    unsigned manifest parsed, not verified (" + list + "), updated 2026-12-01T00:00:00.000Z", report);
            Assert.Contains("ok    desktop 0.1.1, less than 1 MB, " + Downloads.PublicUrl("downloads/desktop/bravara-desktop-0.1.1.zip"), report);
            Assert.Contains("ok    tally 1.4.1, less than 1 MB, " + Downloads.PublicUrl("downloads/tally/bravara-tally-1.4.1.exe"), report);
        }

        [Fact]
        public void AListSignedWithAnotherKeyFails()
        {
            // The self-test's own sample, signed with its test key rather than Bravara's.
            Func<string, string> own = name => (string)typeof(PeldaRia.SelfTest).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var list = "manifest.signed.json";
            // The sample is base64-encoded under manifest beside its test signature under sig, the
            // shape of a signed list.
            File.WriteAllText(Path.Combine(Given.Here, list), "{\"manifest\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(own("Sample"))) + "\",\"sig\":\"" + own("TestSig") + "\"}");

            // Exit code 1 marks a failed check.
            var report = SelfTest(list, 1);
            Assert.Contains("FAIL  manifest " + list + ": The update couldn’t be checked.", report);
            Assert.EndsWith("FAILED" + Environment.NewLine, report);
        }
    }
}
