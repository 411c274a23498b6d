// Stand-in for the update server updates.example. Arguments: the port, the folder whose files it serves and,
// optionally, a byte count after which each file download stalls, as a dropped network does.
// Reached through http_proxy, so it takes proxy-style requests that carry the full URL.
// POST /ENPMUpdater/Updater.aspx answers the Updates header: 1 if DBVer differs from the served ePorts.bin,
// plus 2 if ProgVer differs from the served program; GET /ENPMUpdater/<file> answers that file.
using System.Diagnostics;
using System.Net;
using System.Web;

var folder = args[1];
var stallAfter = args.Length > 2 ? int.Parse(args[2]) : int.MaxValue;
var listener = new HttpListener();
listener.Prefixes.Add($"http://*:{args[0]}/");
listener.Start();
Console.WriteLine($"Listening on port {args[0]}, serving {folder}");
while (true)
{
    var context = listener.GetContext();
    ThreadPool.QueueUserWorkItem(_ => Answer(context));
}

void Answer(HttpListenerContext context)
{
    var request = context.Request;
    var response = context.Response;
    var path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
    var file = Path.Combine(folder, Path.GetFileName(path));
    if (request.HttpMethod == "POST" && path == "/ENPMUpdater/Updater.aspx")
    {
        var body = new StreamReader(request.InputStream).ReadToEnd();
        var form = HttpUtility.ParseQueryString(body);
        var database = Path.Combine(folder, "ePorts.bin");
        var program = Path.Combine(folder, "ralleNex Net Monitor.exe");
        var updates = 0;
        if (File.Exists(database) && DatabaseVersion(database) != form["DBVer"])
            updates += 1;
        if (File.Exists(program) && FileVersionInfo.GetVersionInfo(program).FileVersion != form["ProgVer"])
            updates += 2;
        response.Headers["Updates"] = updates.ToString();
        Console.WriteLine($"POST {path} {body} -> Updates={updates}");
    }
    else if (request.HttpMethod == "GET" && path.StartsWith("/ENPMUpdater/") && File.Exists(file))
    {
        var bytes = File.ReadAllBytes(file);
        response.ContentLength64 = bytes.Length;
        if (bytes.Length > stallAfter)
        {
            response.OutputStream.Write(bytes, 0, stallAfter);
            response.OutputStream.Flush();
            Console.WriteLine($"GET {path} -> stalled after {stallAfter} of {bytes.Length} bytes");
            Thread.Sleep(Timeout.Infinite);
        }
        response.OutputStream.Write(bytes);
        Console.WriteLine($"GET {path} -> {bytes.Length} bytes");
    }
    else
    {
        response.StatusCode = 404;
        Console.WriteLine($"{request.HttpMethod} {path} -> 404");
    }
    response.Close();
}

// The version on the first $...$ line, read as the updater's GetDatabaseVersion reads it
static string? DatabaseVersion(string fileName) =>
    File.ReadLines(fileName).Select(line => line.Trim())
        .Where(line => line.Length > 1 && line[0] == '$').Select(line => line.Split('$')[1]).FirstOrDefault();
