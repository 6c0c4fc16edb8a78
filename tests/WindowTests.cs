using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PeldaRia.Tests
{
    // The installer's window, as a person sees and uses it. Every list made here is refused by
    // the signature check: nobody here holds the key that signs Bravara's own.
    public class WindowTests
    {
        // A list in the signed envelope, but not signed with Bravara's key.
        static string StrangersList()
        {
            var storage = Given.Folder();
            var envelope = Path.Combine(storage, "manifest.signed.json");
            File.WriteAllText(envelope, "{\"manifest\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Given.List(storage, "0.1.1")))
                + "\",\"sig\":\"" + Convert.ToBase64String(new byte[64]) + "\"}");
            return envelope;
        }

        static T Find<T>(Form form, Func<T, bool> which) where T : Control
        {
            return form.Controls.OfType<T>().Single(which);
        }

        // Lets the window run until the condition holds, for 20 seconds at most.
        static void Until(Func<bool> done)
        {
            for (var end = DateTime.Now.AddSeconds(20); !done() && DateTime.Now < end; Thread.Sleep(20))
                Application.DoEvents();
            Assert.True(done());
        }

        static bool Refused(Form form)
        {
            return form.Controls.OfType<Label>().Any(l => l.Text.StartsWith("The update couldn’t be checked."));
        }

        [Fact]
        public void InstallStopsAtTheSignatureCheckAndCanBeTriedAgain()
        {
            Given.CleanMachine();
            using (var form = new SetupForm(Options.Parse(new[] { "/manifest", StrangersList() })))
            {
                form.Show();
                var install = Find<Button>(form, b => b.Text == "Install");
                install.PerformClick();
                Until(() => install.Enabled);

                Assert.True(Refused(form));
                Assert.True(form.Controls.OfType<CheckBox>().All(c => c.Enabled) && Find<TextBox>(form, t => true).Enabled);
                Assert.False(Directory.Exists(Paths.Root));
            }
        }

        [Fact]
        public void AnUpdateStartsByItselfWithBravaraAlone()
        {
            using (var form = new SetupForm(Options.Parse(new[] { "/update", "desktop", "/manifest", StrangersList() })))
            {
                form.Show();
                Until(() => Refused(form));

                Assert.True(Find<CheckBox>(form, c => c.Text == Engine.DesktopName).Checked);
                Assert.False(Find<CheckBox>(form, c => c.Text != Engine.DesktopName).Checked);
                Assert.True(form.Controls.OfType<CheckBox>().All(c => !c.Enabled));
            }
        }

        [Fact]
        public void TheConnectorsOwnDownloadTicksTheConnector()
        {
            var tallySetup = Path.Combine(Given.Here, "BravaraTallySetup (1).exe");
            File.Copy(Path.Combine(Given.Here, "PeldaRia.exe"), tallySetup, true);

            Assert.Equal(new[] { true, false }, Ticks(Path.Combine(Given.Here, "PeldaRia.exe")));
            Assert.Equal(new[] { false, true }, Ticks(tallySetup));
        }

        // Opens the window from that file and reads its two check boxes off the screen.
        static bool[] Ticks(string exe)
        {
            using (var window = Given.Start(exe, ""))
                try
                {
                    var at = Given.Xdotool("search --sync --name \"^Bravara setup$\" getwindowgeometry --shell").Split('\n')
                        .Where(l => l.Contains('=')).ToDictionary(l => l.Split('=')[0], l => int.Parse(l.Split('=')[1]));
                    // The boxes stand at 16 and 42 pixels down: a tick is a few dark pixels inside
                    // the box, and all dark is the screen before the window is painted.
                    Func<int, int> dark = y =>
                    {
                        using (var box = new Bitmap(16, 16))
                        {
                            using (var g = Graphics.FromImage(box)) g.CopyFromScreen(at["X"] + 20, at["Y"] + y, 0, 0, box.Size);
                            int n = 0;
                            for (int i = 0; i < 16; i++)
                                for (int j = 0; j < 16; j++)
                                {
                                    var c = box.GetPixel(i, j);
                                    if (c.R + c.G + c.B < 200) n++;
                                }
                            return n;
                        }
                    };
                    for (var end = DateTime.Now.AddSeconds(20); (dark(16) > 100 || dark(42) > 100) && DateTime.Now < end; )
                        Thread.Sleep(200);
                    Thread.Sleep(500);
                    return new[] { dark(16) > 8, dark(42) > 8 };
                }
                finally { window.Kill(); window.WaitForExit(); }
        }
    }
}
