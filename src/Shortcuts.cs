/*
 * Writes and deletes .lnk files through the WScript.Shell COM object, reached entirely by
 * reflection. Make creates the shell, asks it for a shortcut object at the given path, sets its
 * properties, saves it, and then releases both objects.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PeldaRia
{
    // Late-bound through WScript.Shell, so no interop assembly is needed.
    static class Shortcuts
    {
        public static void Make(string lnk, string target, string arguments, string workingDir, string description)
        {
            // The shortcut's parent folder is created first, so a Start menu subfolder that does
            // not exist yet is made.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(lnk)));
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            var shell = Activator.CreateInstance(shellType);
            try
            {
                var shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                try
                {
                    var t = shortcut.GetType();
                    t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { target });
                    t.InvokeMember("Arguments", BindingFlags.SetProperty, null, shortcut, new object[] { arguments ?? "" });
                    t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { workingDir });
                    t.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new object[] { description });
                    // The icon is taken from the target program itself, using its first icon at
                    // index 0.
                    t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { target + ",0" });
                    t.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
                }
                finally { Marshal.FinalReleaseComObject(shortcut); }
            }
            finally { Marshal.FinalReleaseComObject(shell); }
        }

        public static void Remove(string lnk)
        {
            // Every error is swallowed, so a missing or locked shortcut never stops an uninstall.
            try { if (File.Exists(lnk)) File.Delete(lnk); }
            catch (Exception) { }
        }
    }
}
