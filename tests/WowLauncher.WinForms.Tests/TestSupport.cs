using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;

namespace WowLauncher.Tests;

static class Loopback
{
    /// <summary>A port on 127.0.0.1 that nothing listens on right now.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

static class NoHang
{
    /// <summary>
    /// Runs a launcher call that reports a failure in a MessageBox, which nobody closes under Xvfb,
    /// on a thread of its own: a failing test then ends instead of waiting forever.
    /// </summary>
    public static void Run(Action call, int seconds = 30)
    {
        Exception? error = null;
        var thread = new Thread(() => { try { call(); } catch (Exception e) { error = e; } }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromSeconds(seconds)), "no answer: most likely a message box is waiting for a click");
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }
}

/// <summary>A fresh folder under the temp path, removed afterwards.</summary>
sealed class TempDir : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "wl-" + Guid.NewGuid().ToString("N"));
    public TempDir() => Directory.CreateDirectory(Path);
    public string Put(string rel, string text = "x")
    {
        var full = System.IO.Path.Combine(Path, rel.Replace('/', System.IO.Path.DirectorySeparatorChar));
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        return full;
    }
    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}

/// <summary>A tiny file server on 127.0.0.1 that honours "bytes=N-" ranges when Ranges is set (416 past the end).</summary>
sealed class Served : IDisposable
{
    private readonly HttpListener _http = new();
    public readonly Dictionary<string, byte[]> Files = new();
    public readonly List<string?> RangesAsked = new();
    public bool Ranges = true;
    public string Base { get; }

    public Served()
    {
        Base = $"http://127.0.0.1:{Loopback.FreePort()}/";
        _http.Prefixes.Add(Base);
        _http.Start();
        _ = Task.Run(Loop);
    }

    private async Task Loop()
    {
        while (_http.IsListening)
        {
            HttpListenerContext c;
            try { c = await _http.GetContextAsync(); } catch { return; }
            string? range = c.Request.Headers["Range"];
            lock (RangesAsked) RangesAsked.Add(range);
            if (!Files.TryGetValue(c.Request.Url!.AbsolutePath.TrimStart('/'), out var body)) { c.Response.StatusCode = 404; c.Response.Close(); continue; }
            int from = 0;
            if (Ranges && range != null && range.StartsWith("bytes="))
            {
                from = int.Parse(range.Substring(6).TrimEnd('-'));
                if (from >= body.Length) { c.Response.StatusCode = 416; c.Response.Close(); continue; }
                c.Response.StatusCode = 206;
                c.Response.AddHeader("Content-Range", $"bytes {from}-{body.Length - 1}/{body.Length}");
            }
            c.Response.ContentLength64 = body.Length - from;
            c.Response.OutputStream.Write(body, from, body.Length - from);
            c.Response.Close();
        }
    }

    public void Dispose() { _http.Stop(); _http.Close(); }
}
