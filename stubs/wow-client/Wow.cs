// Stand-in for the game client (Wow.exe) that the WinForms launcher's Play button starts.
// It only records that it was started: one line with the time, the arguments and the working
// directory, appended to started.log in its working directory. Build: mcs -out:Wow.exe Wow.cs
// (the portal stand-in compiles it into its client tree at start). Under Mono, Process.Start of a
// managed Wow.exe with UseShellExecute = true runs it through mono, even without the execute bit.
using System;
using System.IO;

static class Wow
{
    static void Main(string[] args)
    {
        string dir = Environment.CurrentDirectory;
        File.AppendAllText(Path.Combine(dir, "started.log"),
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\targs: " + string.Join(" ", args) + "\tdir: " + dir + Environment.NewLine);
    }
}
