using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace PeldaRia
{
    // The installer's window: what to install and where, then how it is going. The work
    // itself runs on a thread of its own so the window keeps answering meanwhile.
    sealed class SetupForm : Form
    {
        static readonly string TallyTitle = char.ToUpper(Engine.TallyName[0]) + Engine.TallyName.Substring(1);

        readonly Options options;
        readonly CheckBox desktopBox = new CheckBox { Text = Engine.DesktopName, Location = new Point(20, 16), AutoSize = true };
        readonly CheckBox tallyBox = new CheckBox { Text = TallyTitle, Location = new Point(20, 42), AutoSize = true };
        readonly TextBox folderBox = new TextBox { Location = new Point(20, 100), Width = 340 };
        readonly Button browseButton = new Button { Text = "Browse…", Location = new Point(370, 98), Width = 80 };
        readonly Label status = new Label { Location = new Point(20, 136), Size = new Size(430, 36) };
        readonly ProgressBar bar = new ProgressBar { Location = new Point(20, 176), Size = new Size(430, 18), Maximum = 1000 };
        readonly Button installButton = new Button { Text = "Install", Location = new Point(280, 210), Width = 80 };
        readonly Button cancelButton = new Button { Text = "Cancel", Location = new Point(370, 210), Width = 80 };

        Thread worker;
        volatile Engine engine;
        // Set when the window is closed during the work: the work is cancelled, and the
        // window closes once the worker has finished.
        volatile bool closing;

        // True for the Tally connector's download, also when a browser saved it as
        // "BravaraTallySetup (1).exe" or it carries a version, "BravaraTallySetup-1.1.0.exe".
        public static bool WantsTally(string fileName)
        {
            return Regex.IsMatch(fileName, @"^BravaraTallySetup(-[0-9][0-9.]*)?( \(\d+\))?\.exe$", RegexOptions.IgnoreCase);
        }

        public SetupForm(Options options)
        {
            this.options = options;
            Text = "Bravara setup";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(470, 250);
            Controls.AddRange(new Control[] { desktopBox, tallyBox, new Label { Text = "Install folder", Location = new Point(20, 80), AutoSize = true },
                                              folderBox, browseButton, status, bar, installButton, cancelButton });
            AcceptButton = installButton;

            folderBox.Text = Paths.Root;
            bool tally = WantsTally(System.IO.Path.GetFileName(Application.ExecutablePath));
            // An update is started by Bravara for Windows itself, for itself, in the folder
            // noted at install time: there is nothing to choose.
            if (options.Mode == Mode.Update) tally = false;
            tallyBox.Checked = tally;
            desktopBox.Checked = !tally;
            if (options.Mode == Mode.Update) Choose(false);

            browseButton.Click += delegate
            {
                using (var browse = new FolderBrowserDialog { SelectedPath = folderBox.Text, Description = "Choose where to install Bravara." })
                    if (browse.ShowDialog(this) == DialogResult.OK) folderBox.Text = browse.SelectedPath;
            };
            installButton.Click += delegate { Install(); };
            cancelButton.Click += delegate { if (worker == null) Close(); else Stop(); };
        }

        // Cancels the work once the Engine has it; before that, Work checks closing itself.
        void Stop()
        {
            var run = engine;
            if (run != null) run.Cancel();
        }

        // Opens or closes the choices a person can change: closed while the work runs, and
        // for good in update mode.
        void Choose(bool open)
        {
            foreach (var c in new Control[] { desktopBox, tallyBox, folderBox, browseButton }) c.Enabled = open;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (options.Mode == Mode.Update) Install();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (worker != null)
            {
                closing = true;
                Stop();
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        void Install()
        {
            bool desktop = desktopBox.Checked, tally = tallyBox.Checked;
            string folder = folderBox.Text.Trim();
            // An update gives Bravara, which started it, time to close.
            int wait = options.Mode == Mode.Update ? 30 : 0;
            Choose(false);
            installButton.Enabled = false;
            Progress("Checking Bravara’s list of downloads…", -1, false);

            worker = new Thread(() => Work(desktop, tally, folder, wait));
            // STA because shortcuts are made through the WScript.Shell COM object.
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
        }

        void Work(bool desktop, bool tally, string folder, int wait)
        {
            string done;
            try
            {
                var manifest = Downloads.FetchManifest(options.ManifestSource);
                var run = new Engine(manifest, folder, Progress, AskRetry);
                engine = run;
                if (closing) throw new OperationCanceledException();
                run.Run(desktop, tally, wait);

                done = run.DesktopInstalled && run.TallyInstalled ? Engine.DesktopName + " and " + Engine.TallyName + " are installed."
                     : run.DesktopInstalled ? Engine.DesktopName + " is installed."
                     : run.TallyInstalled ? TallyTitle + " is installed."
                     : "Nothing was chosen, so nothing was installed.";
                // An unpaired connector is opened so the shop can pair it straight away.
                if (run.TallyInstalled && !run.TallyPaired)
                {
                    Tally.OpenForPairing(Paths.SetupCopy(folder), manifest.Tally.Version);
                    done += " The Tally connector has opened: pair it there with the code shown in Bravara.";
                }
                BeginInvoke(new Action(() => Finish(done, false)));
            }
            catch (OperationCanceledException)
            {
                BeginInvoke(new Action(() => Finish("Stopped. Nothing was installed.", true)));
            }
            catch (Exception error)
            {
                done = Errors.Friendly(error, folder);
                BeginInvoke(new Action(() => Finish(done, true)));
            }
        }

        // Back on the window's thread once the work has ended; after a failure the choices
        // are open again for another try.
        void Finish(string text, bool again)
        {
            worker.Join();
            worker = null;
            engine = null;
            if (closing) { Close(); return; }
            bar.Style = ProgressBarStyle.Continuous;
            bar.Value = again ? 0 : bar.Maximum;
            status.Text = text;
            cancelButton.Enabled = true;
            cancelButton.Text = again ? "Cancel" : "Close";
            installButton.Enabled = again;
            if (again && options.Mode != Mode.Update) Choose(true);
        }

        void Progress(string text, double progress, bool cancellable)
        {
            Action show = () =>
            {
                status.Text = text;
                bar.Style = progress < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
                if (progress >= 0) bar.Value = (int)(Math.Min(1, progress) * bar.Maximum);
                cancelButton.Enabled = cancellable;
            };
            if (InvokeRequired) BeginInvoke(show); else show();
        }

        bool AskRetry(string message)
        {
            return (DialogResult)Invoke(new Func<DialogResult>(() =>
                MessageBox.Show(this, message, "Bravara", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning))) == DialogResult.Retry;
        }
    }
}
