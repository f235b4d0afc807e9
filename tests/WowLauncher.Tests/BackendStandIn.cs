/*
 * Runs backend.py as a separate Python process on a free loopback port, pointed at a fresh
 * temporary copy of its sample data so tests can change served files without touching the
 * repository. The constructor copies the data, starts the process and polls manifest.json until it
 * answers. Dispose kills the process and deletes the whole temporary folder, including anything
 * tests put under Root. Other tests use Stubs to reach files that sit beside the backend.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace WowLauncher.Tests;

/// <summary>stubs/backend/backend.py on a free 127.0.0.1 port, over a copy of its sample data.</summary>
public sealed class BackendStandIn : IDisposable
{
    private readonly Process _process;

    /// <summary>The repository's stubs folder, found above the test binaries.</summary>
    public static string Stubs { get; } = FindStubs();

    private static string FindStubs()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "backend", "backend.py"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs");
    }

    public BackendStandIn()
    {
        var backend = Path.Combine(Stubs, "backend");
        Root = Directory.CreateTempSubdirectory("wl-backend-").FullName;
        Data = Path.Combine(Root, "data");
        Copy(Path.Combine(backend, "sample"), Data);
        var port = FreePort();
        Url = $"http://127.0.0.1:{port}/";
        _process = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(backend, "backend.py"), "--data", Data, "--port", port.ToString() }, RedirectStandardOutput = true })!;
        using var http = new HttpClient();
        for (var i = 0; ; i++)
        {
            // A refused connection faults the task, so .Result throws AggregateException and the
            // loop retries every 50 ms, up to 100 times. A reply with an error status throws
            // HttpRequestException from EnsureSuccessStatusCode instead, which the filter does not
            // catch, so it is not retried.
            try { http.GetAsync(Url + "manifest.json").Result.EnsureSuccessStatusCode(); break; }
            catch (AggregateException) when (i < 100) { Thread.Sleep(50); }
        }
    }

    public string Url { get; }
    public string Data { get; }
    /// <summary>A scratch folder removed with the stand-in.</summary>
    public string Root { get; }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void Copy(string from, string to)
    {
        // Each target path is built by replacing the source prefix. Subfolders are created first
        // so that every file copy has its folder. The target itself is created separately for a
        // source that has no subfolders.
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(dir.Replace(from, to));
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) File.Copy(file, file.Replace(from, to));
    }

    public void Dispose()
    {
        // The process is stopped and awaited before Root is deleted, because Data lies inside
        // Root.
        _process.Kill();
        _process.WaitForExit();
        Directory.Delete(Root, recursive: true);
    }
}
