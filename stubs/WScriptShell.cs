// Stand-in for the WScript.Shell COM object that Shortcuts drives late-bound; Mono has no COM.
// Compiled into the program off Windows only (README). Inside namespace PeldaRia the Type and
// Marshal below take precedence over System.Type and InteropServices.Marshal, so Shortcuts.cs
// runs unchanged; a shortcut is saved as its fields, one line each, in the .lnk file.
using System.IO;

namespace PeldaRia
{
    static class Type
    {
        public static System.Type GetTypeFromProgID(string progId)
        {
            return progId == "WScript.Shell" ? typeof(WScriptShell) : null;
        }
    }

    static class Marshal
    {
        // Nothing to release: the shell and its shortcuts are plain objects here.
        public static int FinalReleaseComObject(object o) { return 0; }
    }

    sealed class WScriptShell
    {
        public Shortcut CreateShortcut(string path) { return new Shortcut { path = path }; }

        internal sealed class Shortcut
        {
            internal string path;
            public string TargetPath { get; set; }
            public string Arguments { get; set; }
            public string WorkingDirectory { get; set; }
            public string Description { get; set; }
            public string IconLocation { get; set; }

            public void Save()
            {
                File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "Arguments=" + Arguments,
                    "WorkingDirectory=" + WorkingDirectory, "Description=" + Description, "IconLocation=" + IconLocation });
            }
        }
    }
}
