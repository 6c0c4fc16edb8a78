/*
 * Each test starts from a folder installed with Bravara Desktop and Tally, plus a setup copy of
 * the program. It then runs /uninstall and answers its message boxes by sending keystrokes through
 * xdotool. Uninstall returns the exit code, and Key tells whether a current-user registry key
 * exists.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace PeldaRia.Tests
{
    // /uninstall, run as the built program on a folder the real Engine installed, its
    // questions answered at the keyboard as a person answers them.
    public class UninstallTests : OnACleanMachine
    {
        public UninstallTests()
        {
            For(Given.List(storage, "0.1.1"), root).Run(true, true, 0);
            // An install from the window copies the program that ran it into the folder.
            File.Copy(Path.Combine(Given.Here, "PeldaRia.exe"), Paths.SetupCopy(root), true);
        }

        // Starts the program with /uninstall and answers each message box it shows with a key.
        static int Uninstall(string exe, string product, params string[] keys)
        {
            using (var run = Given.Start(exe, "/uninstall " + product))
            {
                string answered = "";
                foreach (var key in keys)
                {
                    string box = "";
                    // The loop waits for a box whose window id differs from the one just answered,
                    // so one box is never answered twice. It fails after 30 seconds.
                    for (var end = DateTime.Now.AddSeconds(30); box == "" || box == answered; Thread.Sleep(200))
                    {
                        Assert.True(DateTime.Now < end, "no message box");
                        // An empty search result means no box is shown yet.
                        box = Given.Xdotool("search --name ^Bravara$");
                    }
                    Thread.Sleep(500);
                    Given.Xdotool("windowfocus --sync " + box + " key " + key);
                    answered = box;
                }
                Assert.True(run.WaitForExit(60000));
                return run.ExitCode;
            }
        }

        static bool Key(string key)
        {
            // OpenSubKey yields null when the key is absent.
            using (var k = Registry.CurrentUser.OpenSubKey(key)) return k != null;
        }

        [Fact]
        public void RemovesEachProductAndAfterTheLastTheFolder()
        {
            Assert.Equal(0, Uninstall(Path.Combine(Given.Here, "PeldaRia.exe"), "tally", "Return", "Return"));
            // The log ends with the uninstall entry.
            Assert.EndsWith("uninstall" + Environment.NewLine, File.ReadAllText(Paths.TallyDir + ".log"));
            Assert.False(Directory.Exists(Paths.TallyDir) || File.Exists(Paths.TallyStartMenuShortcut) || Key(Paths.TallyKey));
            var state = File.ReadAllText(Paths.StateFile(root));
            // The state file still lists desktop, which remains installed.
            Assert.Contains("\"desktop\"", state);
            Assert.DoesNotContain("\"tally\"", state);

            // The last product is removed by the setup copy inside the folder itself.
            Assert.Equal(0, Uninstall(Paths.SetupCopy(root), "desktop", "Return", "Return"));
            Assert.False(Directory.Exists(Paths.DesktopDir(root)) || Key(Paths.DesktopKey) || Key(Paths.SetupKey));
            Assert.False(File.Exists(Paths.DesktopStartMenuShortcut) || File.Exists(Paths.DesktopDesktopShortcut));
            // The folder can outlive the program's exit, so this polls for up to 10 seconds.
            for (var end = DateTime.Now.AddSeconds(10); Directory.Exists(root) && DateTime.Now < end; )
                Thread.Sleep(200);
            Assert.False(Directory.Exists(root));
        }

        [Fact]
        public void AnsweredNoRemovesNothing()
        {
            // Tab then Return answers the box with No, which gives exit code 1.
            Assert.Equal(1, Uninstall(Path.Combine(Given.Here, "PeldaRia.exe"), "desktop", "Tab Return"));
            Assert.True(File.Exists(Paths.DesktopExe(root)) && File.Exists(Paths.DesktopStartMenuShortcut) && Key(Paths.DesktopKey));
        }
    }
}
