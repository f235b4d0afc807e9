/*
 * Blocks the constructor until the new server process accepts TCP connections on the chosen port,
 * so a test can use Url as soon as construction returns. The folder is found by walking up from
 * the test binaries, and Dispose waits for the killed process to end before it releases the
 * handle.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace WoWLauncher.Wpf.Tests
{
    // Serves stubs/wpf-server with `python3 -m http.server` on a free 127.0.0.1 port for the tests of one class; stops it on Dispose.
    public sealed class StandInServer : IDisposable
    {
        private readonly Process _process;

        public string Root { get; }
        public string Url { get; }

        public StandInServer()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Each pass climbs one level. At the file system root Parent is null, and the
            // constructor throws DirectoryNotFoundException.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "wpf-server")))
                dir = dir.Parent ?? throw new DirectoryNotFoundException("stubs/wpf-server");
            Root = Path.Combine(dir.FullName, "stubs", "wpf-server");

            // The port is picked before the process starts because both Url and the server's
            // command line need it.
            int port = FreePort();
            Url = $"http://127.0.0.1:{port}";
            _process = Process.Start(new ProcessStartInfo("python3", $"-m http.server --bind 127.0.0.1 {port}")
            {
                WorkingDirectory = Root,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            // Output and error are redirected, so they are read asynchronously to keep both pipes
            // drained while the server runs.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            // Each failed connect sleeps 100 ms. When i reaches 100, or the process has exited,
            // the filter is false and the SocketException leaves the constructor, so the wait is
            // about ten seconds at most.
            for (int i = 0; ; i++)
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
            // Port 0 lets the OS choose an unused port. After Start the listener's endpoint holds
            // that number, and Stop frees it for the server to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // entireProcessTree also ends any child processes the server started.
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
