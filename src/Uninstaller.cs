using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PeldaRia
{
    static class Uninstaller
    {
        public static int Run(string product)
        {
            bool tally = product == "tally";
            string name = tally ? "the Bravara Tally connector" : "Bravara for Windows";

            // Operates on the folder this copy of Setup is standing in when a state file
            // there says it is an install folder, and on the default folder otherwise.
            var here = Path.GetDirectoryName(Application.ExecutablePath);
            var root = File.Exists(Paths.StateFile(here)) ? here : Paths.Root;

            // A removal can be started by accident, and nothing here takes it back.
            string question = "Remove " + name + " from this computer?\n\n"
                + (tally
                    ? "Bills already in Tally stay there. To use it again later, install it and pair it with a new code."
                    : "Your shop’s records stay in your Bravara account, and bills saved on this computer are kept for when you install it again.");
            // Anything but Yes counts as No and returns 1.
            if (MessageBox.Show(question, "Bravara", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 1;

            try
            {
                var state = State.Load(root);
                if (tally) RemoveTally();
                else if (!RemoveDesktop(root)) return 1;   // the shop cancelled waiting for Bravara to close

                state.Remove(tally ? "tally" : "desktop");
                // The last product's removal clears the folder itself; otherwise only the state is
                // saved.
                if (state.Empty) Sweep(root); else state.Save();

                MessageBox.Show(char.ToUpper(name[0]) + name.Substring(1) + " has been removed.", "Bravara",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            catch (Exception e)
            {
                MessageBox.Show(Errors.Friendly(e, root), "Bravara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
        }

        static bool RemoveDesktop(string root)
        {
            while (Running.Desktop(root))
            {
                if (MessageBox.Show("Bravara for Windows is open. Finish the bill you’re on, close Bravara, then press Retry.",
                    "Bravara", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry)
                    return false;
            }

            Engine.DeleteDirectory(Paths.DesktopDir(root));
            Shortcuts.Remove(Paths.DesktopStartMenuShortcut);
            Shortcuts.Remove(Paths.DesktopDesktopShortcut);
            Registry.CurrentUser.DeleteSubKeyTree(Paths.DesktopKey, false);
            return true;
        }

        static void RemoveTally()
        {
            if (File.Exists(Paths.TallyExe))
            {
                string unused;
                Tally.RunCommand("uninstall", 60000, out unused);
            }
            // Runs after the connector's own uninstall so a process left running cannot hold its
            // folder.
            Running.StopTally();

            Shortcuts.Remove(Paths.TallyStartupShortcut);
            Shortcuts.Remove(Paths.TallySyncShortcut);
            Shortcuts.Remove(Paths.TallyStartMenuShortcut);
            Registry.CurrentUser.DeleteSubKeyTree(Paths.TallyKey, false);

            // Gives the connector a few seconds to remove its own folder before whatever
            // is left is removed from here.
            for (int waited = 0; waited < 8000 && Directory.Exists(Paths.TallyDir); waited += 500)
                System.Threading.Thread.Sleep(500);

            try { Engine.DeleteDirectory(Paths.TallyDir); }
            catch (Exception) { }
        }

        // Removes what remains once nothing is installed any more, including this
        // program itself, which cannot delete the file it is running from and so has
        // a second process do it for it.
        static void Sweep(string root)
        {
            try { File.Delete(Paths.StateFile(root)); } catch (Exception) { }
            try { Engine.DeleteDirectory(Path.Combine(root, "Desktop.new")); } catch (Exception) { }
            try { Engine.DeleteDirectory(Path.Combine(root, "Desktop.old")); } catch (Exception) { }

            // The noted install folder goes as well, or a later install would read a
            // folder that no longer exists.
            Registry.CurrentUser.DeleteSubKeyTree(Paths.SetupKey, false);

            var setupCopy = Paths.SetupCopy(root);
            if (Paths.Same(Application.ExecutablePath, setupCopy))
            {
                // ping rather than timeout, because timeout refuses to run without stdin
                var cleanup = new ProcessStartInfo(Paths.Cmd,
                    "/d /c " + Paths.Ping + " 127.0.0.1 -n 3 >nul & del /f /q \"" + setupCopy + "\" & rmdir \"" + root + "\"")
                { UseShellExecute = false, CreateNoWindow = true };
                Process.Start(cleanup);
            }
            else
            {
                try { File.Delete(setupCopy); } catch (Exception) { }
                try { Directory.Delete(root, false); } catch (Exception) { }
            }
        }
    }
}
