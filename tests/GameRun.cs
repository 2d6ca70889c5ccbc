/*
 * Test harness that starts the example host as a separate dotnet process inside a throwaway home
 * folder, writes the plug-in's .cfg first when asked, and collects every output line into a shared
 * list. Output handlers add lines under a lock on that list and pulse it, and WaitFor sleeps on
 * the same monitor until a matching line arrives, time runs out or the process ends. Tests call
 * Start or Launch before Send, Do, WaitFor or the HTTP helpers, and dispose the run to kill the
 * process and delete the home folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Tests;

/// <summary>
/// One run of the start (example/), as a user runs it: its own home folder (so Documents and the game's
/// graphics folder are its own), a game root, the plug-in's .cfg written before the start, typed commands,
/// and the bridge reached over HTTP.
/// </summary>
public sealed class GameRun : IDisposable
{
    public const string Origin = "https://designer.example";
    public static readonly string Repo = FindRepo();
    /// <summary>
    /// The example comes from the build configuration the tests run under: a base directory of
    /// tests/bin/Debug/net10.0 gives example/bin/Debug/net10.0/Example.dll.
    /// </summary>
    private static readonly string Example = Path.Combine(Repo, "example", "bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", "Example.dll");

    /// <summary>
    /// Holds stdout lines, plus stderr lines with a prefix; locking the list itself guards it, and
    /// the list is also the monitor WaitFor sleeps on.
    /// </summary>
    private readonly List<string> _lines = new();
    private Process? _process;

    public GameRun(string rootName = "Football Manager 27")
    {
        Home = Directory.CreateTempSubdirectory("fmkc-").FullName;
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        Root = Path.Combine(Home, rootName);
        // A free port is taken up front so Start can write it and Call can reach it; a test may
        // overwrite it before launching.
        Port = FreePort();
    }

    public string Home { get; }
    public string Root { get; }
    public int Port { get; set; }
    public string Graphics => Path.Combine(Home, "Documents", "Sports Interactive", "Football Manager 27", "graphics");
    public string Kits => Path.Combine(Graphics, "kits");
    public string Config => Path.Combine(Root, "BepInEx", "config", "com.fmkitcreator.fmkitcreatorconnect.cfg");
    public string Windows => Path.Combine(Home, "windows.txt");
    public HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Starts the game with these settings ("Section/Key" = value) and waits for the plug-in's load line.</summary>
    public GameRun Start(params (string Setting, object Value)[] settings)
    {
        var lines = new List<string>();
        // Settings are grouped into sections by the part before the slash, and the bridge port is
        // always appended: ("Update/UpdateUrl", url) gives [Update] with UpdateUrl = url, then
        // [Bridge] with Port = the run's port. Values use their string form, so true is written as
        // True.
        foreach (var group in settings.Append(("Bridge/Port", Port)).GroupBy(s => s.Setting.Split('/')[0]))
        {
            lines.Add($"[{group.Key}]");
            lines.AddRange(group.Select(s => $"{s.Setting.Split('/')[1]} = {s.Value}"));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Config)!);
        File.WriteAllLines(Config, lines);
        return Launch();
    }

    /// <summary>Starts the game with whatever .cfg the root holds.</summary>
    public GameRun Launch()
    {
        var start = new ProcessStartInfo("dotnet", $"\"{Example}\" --root \"{Root}\"")
        {
            WorkingDirectory = Home, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // HOME points at the run's folder so the game's Documents path resolves inside it.
        start.Environment["HOME"] = Home;
        start.Environment["FMKC_WINDOWS"] = Windows;
        // Lines from an earlier launch are dropped, so waits after a relaunch see only the new
        // process.
        lock (_lines) _lines.Clear();
        _process = Process.Start(start)!;
        // Only stdout pulses the monitor; a waiter sees stderr lines at its next 200 ms wake.
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add("stderr: " + e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // The plug-in has loaded, or said why not, once this line is out.
        WaitFor(Path.GetFileName(Root) == "Football Manager 27" ? "FM Kit Creator Connect loaded" : "not starting");
        return this;
    }

    public void Send(string command) => _process!.StandardInput.WriteLine(command);

    /// <summary>The first line holding the text, waiting for it when it hasn't come yet.</summary>
    public string WaitFor(string text, double seconds = 20, int after = 0)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        lock (_lines)
        {
            while (true)
            {
                var found = _lines.Skip(after).FirstOrDefault(l => l.Contains(text));
                if (found != null) return found;
                var left = until - DateTime.UtcNow;
                // Fails when time is up, or when the process has exited and no new line came
                // within a further 200 ms, which lets the last output drain first; the message
                // carries the whole log.
                if (left <= TimeSpan.Zero || (_process!.HasExited && !Monitor.Wait(_lines, 200)))
                    throw new Xunit.Sdk.XunitException($"no line with \"{text}\"; the log:\n{string.Join("\n", _lines)}");
                // Waiting releases the lock so the output handler can add lines, and the 200 ms
                // cap lets a process exit be noticed without new output.
                Monitor.Wait(_lines, left < TimeSpan.FromMilliseconds(200) ? left : TimeSpan.FromMilliseconds(200));
            }
        }
    }

    /// <summary>Waits until this many lines hold the text.</summary>
    public List<string> WaitForAll(string text, int count)
    {
        for (int after = 0, found = 0; found < count; found++)
        {
            var line = WaitFor(text, after: after);
            // IndexOf from after returns the line just found, since it is the first matching line
            // from there, so the next pass starts past it.
            after = Lines.IndexOf(line, after) + 1;
        }
        // All matching lines are returned, which can be more than count.
        return Lines.Where(l => l.Contains(text)).ToList();
    }

    /// <summary>Sends a command and waits for its answer.</summary>
    public string Do(string command, string answer, double seconds = 20)
    {
        // Lines present before sending are skipped, so an older line with the same text isn't
        // taken as the answer.
        int before = Lines.Count;
        Send(command);
        return WaitFor(answer, seconds, before);
    }

    /// <summary>
    /// A snapshot copy, so callers can enumerate it while output keeps arriving.
    /// </summary>
    public List<string> Lines { get { lock (_lines) return _lines.ToList(); } }

    public void Quit()
    {
        Send("quit");
        _process!.WaitForExit(10000);
    }

    public async Task<(HttpStatusCode Status, JsonNode? Json, HttpResponseMessage Response)> Call(
        HttpMethod method, string path, byte[]? body = null, string? origin = Origin, string? host = null)
    {
        var request = new HttpRequestMessage(method, $"http://127.0.0.1:{Port}{path}");
        // Origin is sent by default; passing null leaves the header out.
        if (origin != null) request.Headers.Add("Origin", origin);
        if (host != null) request.Headers.Host = host;
        if (body != null) request.Content = new ByteArrayContent(body);
        var response = await Http.SendAsync(request);
        var bytes = await response.Content.ReadAsByteArrayAsync();
        // Only application/json bodies are parsed; others, such as PNG logos, leave Json null and
        // are read from Response.
        bool json = response.Content.Headers.ContentType?.MediaType == "application/json";
        return (response.StatusCode, json ? JsonNode.Parse(bytes) : null, response);
    }

    public async Task<JsonNode> Get(string path)
    {
        var (status, json, _) = await Call(HttpMethod.Get, path);
        Assert.True(status == HttpStatusCode.OK, $"{path}: {status} {json}");
        return json!;
    }

    public static byte[] Png(int width, int height, Func<int, int, (byte R, byte G, byte B, byte A)> pixel)
    {
        var rgba = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // Pixels are stored row by row, four bytes each: in a 32-wide image, x 1 and y 1
                // start at byte (1 * 32 + 1) * 4 = 132.
                int i = (y * width + x) * 4;
                (rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]) = pixel(x, y);
            }
        using var output = new MemoryStream();
        new StbImageWriteSharp.ImageWriter().WritePng(rgba, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, output);
        return output.ToArray();
    }

    public void Dispose()
    {
        // Kills the whole process tree; a process that exits in between throws
        // InvalidOperationException, which is ignored.
        try { if (_process is { HasExited: false }) _process.Kill(true); } catch (InvalidOperationException) { }
        // Files still held open make the delete throw IOException, and the folder is then left
        // behind.
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port; the listener is stopped at once so the
        // game can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "example"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
