// Stand-in for the Tally connector, bravara-tally.exe: a product of its own that PeldaRia
// downloads, lays down in its folder and drives by command (README). It answers those commands
// as the connector does, and notes each one in a log beside its folder, which outlasts its
// uninstall: install sets it up, uninstall removes its own folder, a bare start stands for the
// pairing window.
using System;
using System.IO;

static class Connector
{
    static int Main(string[] args)
    {
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        var command = args.Length > 0 ? args[0] : "";
        File.AppendAllText(folder.TrimEnd(Path.DirectorySeparatorChar) + ".log", (command == "" ? "pair" : command) + Environment.NewLine);
        switch (command)
        {
            case "install":
                Console.WriteLine("The Tally connector is set up and starts with Windows.");
                return 0;
            case "uninstall":
                Directory.Delete(folder, true);
                Console.WriteLine("The Tally connector is removed.");
                return 0;
            case "":
                Console.WriteLine("Pair this connector with the code shown in Bravara.");
                return 0;
            default:
                Console.WriteLine("Unknown command: " + command);
                return 2;
        }
    }
}
