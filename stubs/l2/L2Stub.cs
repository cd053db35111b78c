// Stand-in for the game client system_en/l2.exe, which is a game and is not rebuilt here.
// It records the folder it was started in, so the launcher's start can be seen.
using System;
using System.IO;

internal class L2Stub {
    private static void Main() {
        string dir = Environment.CurrentDirectory;
        File.AppendAllText(Path.Combine(dir, "l2.started"), dir + Environment.NewLine);
        Console.WriteLine("l2.exe stand-in started in " + dir);
    }
}
