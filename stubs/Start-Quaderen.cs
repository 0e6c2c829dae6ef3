// Stand-in for the client starter that the server hands out: it starts no client; it only leaves
// a trace beside itself (Start-Quaderen.gestart) that it was started.
using System;
using System.IO;
using System.Reflection;

internal static class StartQuaderen
{
    private static void Main()
    {
        string exe = Assembly.GetEntryAssembly().Location;
        File.AppendAllText(Path.ChangeExtension(exe, ".gestart"), DateTime.Now.ToString("s") + " gestart\n");
    }
}
