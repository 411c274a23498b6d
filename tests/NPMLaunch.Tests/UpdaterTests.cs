using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace NPMLaunch.Tests;

// Each test runs the built NPMLaunch.exe under Mono in a fresh install folder, as the README starts it,
// against the stand-in update server serving stubs/ePorts.bin and the built stand-in program.
public class UpdaterTests : IDisposable
{
    const string Program = "ralleNex Net Monitor.exe";
    static readonly string Root = FindRoot(new DirectoryInfo(AppContext.BaseDirectory));
    /// <summary>
    /// The name of the folder above the test binaries, such as Debug, used to find the other
    /// projects' build output for the same configuration.
    /// </summary>
    static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    readonly string install = Directory.CreateTempSubdirectory("install").FullName;
    readonly string served = Directory.CreateTempSubdirectory("served").FullName;
    Process? server;
    string serverOutput = "";

    public UpdaterTests()
    {
        File.Copy(Path.Combine(Root, "src", "bin", Configuration, "net48", "NPMLaunch.exe"), Path.Combine(install, "NPMLaunch.exe"));
        File.Copy(Path.Combine(Root, "stubs", "ePorts.bin"), Path.Combine(served, "ePorts.bin"));
        File.Copy(Path.Combine(Root, "stubs", "Monitor", "bin", Configuration, "net48", Program), Path.Combine(served, Program));
    }

    [Fact]
    public void FreshInstallDownloadsBothFilesAndStartsTheProgram()
    {
        var log = Run();
        // With no EPORTS.DAT and no program installed, the updater reports X for both versions, so
        // both differ and the server answers 1 + 2 = 3.
        Assert.Contains("&DBVer=X&ProgVer=X -> Updates=3", serverOutput);
        Assert.Equal(File.ReadAllBytes(Path.Combine(served, "ePorts.bin")), File.ReadAllBytes(Path.Combine(install, "EPORTS.DAT")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(served, Program)), File.ReadAllBytes(Path.Combine(install, Program)));
        Assert.Contains("Starting Program. DBVer=X, ProgVer=X", log);
        Assert.Contains("Downloading Database Update", log);
        Assert.Contains("Downloading Program Update", log);
        Assert.True(ProgramStarted());
    }

    [Fact]
    public void CurrentInstallDownloadsNothingAndKeepsTheEarlierLog()
    {
        Install("ePorts.bin", "EPORTS.DAT");
        Install(Program, Program);
        File.WriteAllText(Path.Combine(install, "UpdateHistory.log"), "earlier run\n");
        var log = Run();
        Assert.StartsWith("earlier run\n", log);
        // These are the versions of the served files, which were copied in unchanged, so the
        // server answers 0.
        Assert.Contains("Starting Program. DBVer=2026.12.01, ProgVer=2.0.0.0", log);
        Assert.Contains("-> Updates=0", serverOutput);
        Assert.DoesNotContain("GET", serverOutput);
        Assert.DoesNotContain("Downloading", log);
        Assert.True(ProgramStarted());
    }

    [Fact]
    public void OlderDatabaseIsDownloadedIntoTheFileWhoseVersionIsRead()
    {
        // A $...$ line with an older version than the served database makes only the database
        // differ, so the server answers Updates=1 and the program is left alone.
        File.WriteAllText(Path.Combine(install, "EPORTS.DAT"), "$2025.01.01$\n");
        Install(Program, Program);
        var log = Run();
        Assert.Contains("DBVer=2025.01.01, ProgVer=2.0.0.0", log);
        Assert.Equal(File.ReadAllBytes(Path.Combine(served, "ePorts.bin")), File.ReadAllBytes(Path.Combine(install, "EPORTS.DAT")));
        Assert.Contains("Downloading Database Update", log);
        Assert.DoesNotContain("Downloading Program Update", log);
    }

    [Fact]
    public void UnreachableServerIsLoggedAndTheProgramStillStarts()
    {
        Install(Program, Program);
        var log = Run(withServer: false);
        // DBVer is X because no EPORTS.DAT exists, while the installed program still reports its
        // real version.
        Assert.Contains("Error checking versions with server. I sent &DBVer=X&ProgVer=2.0.0.0", log);
        Assert.True(ProgramStarted());
    }

    [Fact]
    public void StalledDownloadsLeaveTheInstalledFilesInPlace()
    {
        File.WriteAllText(Path.Combine(install, "EPORTS.DAT"), "$2025.01.01$\n");
        Install(Program, Program);
        var installedProgram = File.ReadAllBytes(Path.Combine(install, Program));
        // Serving the updater in place of the program gives it a different file version, so the
        // program also counts as an update, and Updates is 3.
        File.Copy(Path.Combine(install, "NPMLaunch.exe"), Path.Combine(served, Program), true);
        var log = Run(stallAfter: 20);
        Assert.Contains("-> Updates=3", serverOutput);
        Assert.Contains("Error downloading database update", log);
        Assert.Contains("Error downloading Packet Monitor Program update", log);
        Assert.Equal("$2025.01.01$\n", File.ReadAllText(Path.Combine(install, "EPORTS.DAT")));
        Assert.Equal(installedProgram, File.ReadAllBytes(Path.Combine(install, Program)));
        Assert.True(ProgramStarted());
    }

    void Install(string servedName, string installedName) =>
        File.Copy(Path.Combine(served, servedName), Path.Combine(install, installedName));

    string Run(bool withServer = true, int? stallAfter = null)
    {
        // Port 0 lets the system choose a free port. The listener is stopped straight away so that
        // the server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        if (withServer)
        {
            var serverStart = new ProcessStartInfo("dotnet") {
                ArgumentList = { Path.Combine(Root, "stubs", "UpdateServer", "bin", Configuration, "net10.0", "UpdateServer.dll"), port.ToString(), served },
                RedirectStandardOutput = true };
            if (stallAfter != null)
                serverStart.ArgumentList.Add(stallAfter.ToString()!);
            server = Process.Start(serverStart)!;
            // Waiting for the first output line keeps the updater from starting before the server
            // is listening.
            Assert.StartsWith("Listening", server.StandardOutput.ReadLine());
        }
        var start = new ProcessStartInfo("mono", "NPMLaunch.exe") { WorkingDirectory = install };
        // Lets Mono resolve the backslash paths the updater builds.
        start.Environment["MONO_IOMAP"] = "all";
        // The updater's requests go through this proxy address, so the server receives full URLs,
        // and nothing answers when no server is started.
        start.Environment["http_proxy"] = "http://127.0.0.1:" + port;
        using (var updater = Process.Start(start)!)
            Assert.True(updater.WaitForExit(60000), "the updater did not close");
        if (server != null)
        {
            // The server loops forever, so it is killed before its output is read to the end.
            server.Kill();
            serverOutput = server.StandardOutput.ReadToEnd();
        }
        return File.ReadAllText(Path.Combine(install, "UpdateHistory.log"));
    }

    bool ProgramStarted()
    {
        // Polls for up to 10 seconds (100 × 100 ms), because the program the updater starts may
        // write its marker file after the updater has exited.
        for (var i = 0; i < 100 && !File.Exists(Path.Combine(install, "MonitorStarted.log")); i++)
            Thread.Sleep(100);
        return File.Exists(Path.Combine(install, "MonitorStarted.log"));
    }

    /// <summary>
    /// Walks up from the test binaries until it reaches the folder that holds NPMLaunch.slnx.
    /// </summary>
    static string FindRoot(DirectoryInfo folder) =>
        File.Exists(Path.Combine(folder.FullName, "NPMLaunch.slnx")) ? folder.FullName : FindRoot(folder.Parent!);

    public void Dispose()
    {
        // The server is still running here only if a test failed before Run could kill it.
        if (server is { HasExited: false })
            server.Kill();
        Directory.Delete(install, true);
        Directory.Delete(served, true);
    }
}
