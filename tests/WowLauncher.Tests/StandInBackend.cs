using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace WowLauncher.Tests;

/// <summary>stubs/backend/backend.py on a copy of its sample data and a free 127.0.0.1 port; stopped on Dispose.</summary>
public sealed class StandInBackend : IDisposable
{
    private readonly Process _process;

    public string Data { get; } = Directory.CreateTempSubdirectory("wl-backend-").FullName;
    public string Url { get; }

    public StandInBackend()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "backend", "backend.py")))
            dir = dir.Parent ?? throw new DirectoryNotFoundException("stubs/backend");
        var stub = Path.Combine(dir.FullName, "stubs", "backend");
        foreach (var file in Directory.GetFiles(Path.Combine(stub, "sample"), "*.json"))
            File.Copy(file, Path.Combine(Data, Path.GetFileName(file)));

        var port = FreePort();
        Url = $"http://127.0.0.1:{port}";
        _process = Process.Start(new ProcessStartInfo("python3", $"backend.py --data \"{Data}\" --port {port}")
        {
            WorkingDirectory = stub,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        for (var i = 0; ; i++)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) when (i < 100 && !_process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(Data, recursive: true);
    }
}
