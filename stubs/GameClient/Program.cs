/*
 * Stand-in for the game executable (PointBlank.exe) and, copied under that name, the game's
 * settings tool (PBConfig.exe): both are host programs that can't be had here. It writes its
 * arguments and working directory to "<its name>.launch.txt" in its own folder, so a launch can be
 * seen, and exits.
 */
using System;
using System.IO;
using System.Reflection;

internal static class Program
{
    private static void Main(string[] args)
    {
        string exe = Assembly.GetEntryAssembly().Location;
        File.WriteAllText(Path.ChangeExtension(exe, ".launch.txt"),
            "args: " + string.Join(" ", args) + Environment.NewLine + "cwd: " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
