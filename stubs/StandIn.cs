// Stand-in for the game (built as CoDWaW.exe) and for Windows' cmd.exe (built as cmd.exe), for running
// QuanoFen here: records its name, the arguments and the working folder it was started with in the
// file that STUB_LOG names. Neither plays the game nor swaps the self-updated exe: that is Windows' work.
using System;
using System.IO;

static class StandIn
{
    static void Main(string[] Args)
    {
        string Log = Environment.GetEnvironmentVariable("STUB_LOG") ?? "/tmp/quanofen-stand-ins.log";
        string Line = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
        foreach (string Arg in Args)
            Line += Arg.Contains(" ") ? " \"" + Arg + "\"" : " " + Arg;
        File.AppendAllText(Log, Line + " (in " + Directory.GetCurrentDirectory() + ")\n");
    }
}
