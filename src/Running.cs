/*
 * Answers whether each product is running in the current user's session, and can stop the
 * connector. Every check reads this process's session first and skips processes in other sessions,
 * so a process in another session is never counted or killed.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace PeldaRia
{
    // Finds the products' processes running in this user's session.
    static class Running
    {
        static int Session
        {
            get { using (var me = Process.GetCurrentProcess()) return me.SessionId; }
        }

        static bool Mine(Process p, int session)
        {
            // A process that has exited or cannot be queried counts as not in this session.
            try { return p.SessionId == session; }
            catch (Exception) { return false; }
        }

        // Not just the name: the program must also be running from this install folder.
        // One whose path can no longer be read still counts as running.
        public static bool Desktop(string root)
        {
            // The trailing separator stops a sibling folder whose name starts the same way from
            // matching.
            var prefix = Path.GetFullPath(Paths.DesktopDir(root)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            int session = Session;
            foreach (var p in Process.GetProcessesByName("Bravara"))
                using (p)
                {
                    if (!Mine(p, session)) continue;
                    try { if (p.MainModule.FileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true; }
                    catch (Exception) { return true; }
                }
            return false;
        }

        public static bool Tally()
        {
            int session = Session;
            bool any = false;
            foreach (var p in Process.GetProcessesByName("bravara-tally"))
                using (p) { if (Mine(p, session)) any = true; }
            return any;
        }

        public static void StopTally()
        {
            int session = Session;
            foreach (var p in Process.GetProcessesByName("bravara-tally"))
                using (p)
                {
                    if (!Mine(p, session)) continue;
                    // Waits up to five seconds for each process to exit and ignores any failure,
                    // so callers must not assume the connector has stopped.
                    try { p.Kill(); p.WaitForExit(5000); }
                    catch (Exception) { }
                }
        }
    }
}
