// Stand-in for the ralleNex Net Monitor main program: when started it only records
// that it started, as a line in MonitorStarted.log in the current folder (the updater's), and exits.
using System;
using System.IO;

internal static class Program
{
    private static void Main()
    {
        File.AppendAllText("MonitorStarted.log", DateTime.Now + " started" + Environment.NewLine);
    }
}
