using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace PeldaRia
{
    static class Tally
    {
        public static bool Paired()
        {
            try
            {
                if (!File.Exists(Paths.TallyConfig)) return false;
                var config = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .DeserializeObject(File.ReadAllText(Paths.TallyConfig)) as System.Collections.Generic.Dictionary<string, object>;
                if (config == null) return false;
                object token;
                // Either token form counts as paired; a missing, empty or non-string value does
                // not, and an unreadable file reads as unpaired.
                return (config.TryGetValue("refreshTokenSealed", out token) && token is string && !string.IsNullOrEmpty((string)token))
                    || (config.TryGetValue("refreshToken", out token) && token is string && !string.IsNullOrEmpty((string)token));
            }
            catch (Exception) { return false; }
        }

        // Runs the installed Tally connector hidden, with its output captured to a file
        // so that nothing it prints can appear in a console window beside this one.
        public static int RunCommand(string command, int timeoutMs, out string output)
        {
            // A random name per call, so concurrent or repeated runs do not read each other's
            // output.
            var capture = Path.Combine(Path.GetTempPath(), "PeldaRia-tally-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".log");

            // Going through cmd lets the output be redirected to a file while the exit
            // code is still the connector's own.
            var arguments = "/d /s /c \"\"" + Paths.TallyExe + "\" " + command + " > \"" + capture + "\" 2>&1\"";
            var startInfo = new ProcessStartInfo(Paths.Cmd, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Paths.TallyDir,
            };

            using (var process = Process.Start(startInfo))
            {
                if (!process.WaitForExit(timeoutMs))
                {
                    output = "It took too long to answer.";
                    // On timeout the process is left running and the capture file is not read.
                    return -1;
                }
                int code = process.ExitCode;

                output = "";
                // FileShare.ReadWrite rather than plain Read: the child may still hold
                // the file open for a few milliseconds after its own exit.
                try
                {
                    using (var s = new FileStream(capture, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var r = new StreamReader(s))
                        output = r.ReadToEnd();
                    File.Delete(capture);
                }
                catch (Exception) { }
                return code;
            }
        }

        // The part of the connector's answer a message can usefully carry.
        public static string LastLine(string output)
        {
            var lines = (output ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return lines.Length > 0 ? lines[lines.Length - 1].Trim() : "";
        }

        // Writes the Start menu shortcut and the Apps & Features entry. Kept apart from
        // the install itself so it can also run once pairing has finished.
        public static void Register(string version, string setupCopy)
        {
            // Skipped when the connector's program is absent, so no entry points at a missing
            // file.
            if (!File.Exists(Paths.TallyExe)) return;

            Shortcuts.Make(Paths.TallyStartMenuShortcut, Paths.TallyExe, "",
                Paths.TallyDir, "Puts each day’s Bravara bills into TallyPrime");

            using (var k = Registry.CurrentUser.CreateSubKey(Paths.TallyKey))
            {
                k.SetValue("DisplayName", "Bravara Tally Connector");
                k.SetValue("DisplayVersion", version);
                k.SetValue("Publisher", "DRANEVIA Private Limited");
                k.SetValue("DisplayIcon", Paths.TallyExe);
                k.SetValue("InstallLocation", Paths.TallyDir);
                k.SetValue("URLInfoAbout", "https://bravara.example");
                // Size in kilobytes as a DWORD, as Apps & Features expects.
                k.SetValue("EstimatedSize", (int)(new FileInfo(Paths.TallyExe).Length / 1024), RegistryValueKind.DWord);
                k.SetValue("UninstallString", "\"" + setupCopy + "\" /uninstall tally");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        // Starts the connector so it can be paired, and registers it with Windows once
        // it has exited.
        public static void OpenForPairing(string setupCopy, string version)
        {
            var startInfo = new ProcessStartInfo(Paths.TallyExe) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Paths.TallyDir };
            var process = Process.Start(startInfo);
            if (process == null) return;

            // Waits on a thread of its own so Setup carries on meanwhile; not a background
            // thread, so the registration still happens if Setup closes first.
            var waiter = new System.Threading.Thread(() =>
            {
                try { process.WaitForExit(30 * 60 * 1000); process.Dispose(); Register(version, setupCopy); }
                catch (Exception) { }
            });
            waiter.IsBackground = false;
            // STA because Register goes on to create shortcuts through the WScript.Shell COM
            // object.
            waiter.SetApartmentState(System.Threading.ApartmentState.STA);
            waiter.Start();
        }
    }
}
