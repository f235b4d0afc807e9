using System.Diagnostics;
using WowLauncher.Models;

namespace WowLauncher.Services.Platform;

/// <summary>
/// Finds the 1.12 client process, including WoW_tweaked.exe, and its loader by the image name in
/// the ps command lines, since under Wine the process does not carry the client's own path.
/// </summary>
public sealed class MacClassicProcessDetector : IGameProcessDetector
{
    /// <summary>
    /// Matched by file name against ClientImages and the loader check below, so it must stay equal
    /// to MacClassicWine.LoaderExe.
    /// </summary>
    internal const string LoaderImage = "VanillaFixes.exe";

    /// <summary>
    /// Both the client and loader checks compare only the last path segment, case-insensitively, so
    /// folder names never affect a match.
    /// </summary>
    private static readonly string[] ClientImages = [.. ClientVersion.ExeNames, "WoW_tweaked.exe",
        "WowClassic_ForCustomServers.exe"];

    private readonly Serilog.ILogger _logger;
    private readonly Func<IReadOnlyList<string>> _commandLines;

    public MacClassicProcessDetector(Serilog.ILogger logger) : this(logger, ProcessCommandLines) { }

    /// <summary>Seam for the source of the process command lines.</summary>
    internal MacClassicProcessDetector(Serilog.ILogger logger, Func<IReadOnlyList<string>> commandLines)
    {
        _logger = logger;
        _commandLines = commandLines;
    }

    /// <summary>
    /// The ps scan sees every process of the machine, not just one install folder, so the detector
    /// cannot be scoped to an install.
    /// </summary>
    public bool ScopesToInstall => false;

    /// <summary>
    /// The path is ignored: any running client image counts, wherever it lives.
    /// </summary>
    public bool IsGameRunning(string expectedExePath) => AnyImage(ClientImages);

    public bool IsLoaderRunning(string expectedExePath) => AnyImage([LoaderImage]);

    /// <summary>False when no command line runs one of the images, and also when ps cannot be read;
    /// that failure is logged.</summary>
    private bool AnyImage(IReadOnlyCollection<string> images)
    {
        try
        {
            // The lines are read once per call, so each check starts a fresh ps.
            foreach (var line in _commandLines())
            {
                var image = ImageLeaf(line);
                if (image != null && images.Any(i => string.Equals(i, image, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "ps scan failed");
            return false;
        }
    }

    /// <summary>The image of a ps command= line: its first word, quotes allowed, spaces absorbed
    /// only through a drive-letter colon; null when that word is unquoted and no .exe path.</summary>
    internal static string? ImageLeaf(string commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine))
            return null;
        var rest = commandLine.TrimStart();
        // Only the opening quote is dropped; the closing one ends the image in the loop below.
        if (rest.StartsWith('"'))
            rest = rest[1..];
        int from = 0, end;
        // Skips ".exe" found inside a longer word, such as "a.exeb.exe x", until one is followed
        // by the end, a space or a quote. For that example, end is 10 and the image is
        // "a.exeb.exe".
        while ((end = rest.IndexOf(".exe", from, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            end += ".exe".Length;
            from = end;
            if (end >= rest.Length || char.IsWhiteSpace(rest[end]) || rest[end] == '"')
                break;
        }
        // end is -1 only when no ending ".exe" was found at all.
        if (end < 0)
            return null;
        var image = rest[..end];
        // "C:\Program Files\WoW\WoW.exe" may hold spaces and gives "WoW.exe". An unquoted "/opt/my
        // app.exe" gives null, because its first word is not an .exe.
        var drivePath = image.Length >= 3 && char.IsAsciiLetter(image[0]) && image[1] == ':';
        if (!drivePath && image.Any(char.IsWhiteSpace))
            return null;
        // Both separators are accepted because Wine command lines can use either.
        int slash = image.LastIndexOfAny(['\\', '/']);
        return slash >= 0 ? image[(slash + 1)..] : image;
    }

    private static IReadOnlyList<string> ProcessCommandLines()
    {
        // Standard error is redirected and drained below so a full pipe cannot stall ps.
        var start = new ProcessStartInfo("ps") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("-axww");
        start.ArgumentList.Add("-o");
        // The empty header name removes the header line. -ww stops long command lines from being
        // cut short.
        start.ArgumentList.Add("command=");
        var lines = new List<string>();
        using var process = new Process { StartInfo = start };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.ErrorDataReceived += (_, _) => { };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // This bounds a ps that hangs. The Kill is best-effort, because the process may already
        // have ended.
        if (!process.WaitForExit(5000))
        {
            try { process.Kill(true); } catch (Exception) { }
            throw new TimeoutException("ps did not finish within five seconds");
        }
        // The timed wait can return before the async output handlers finish. The wait without a
        // timeout also waits for redirected output to reach EOF, so the list is complete.
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"ps exited with {process.ExitCode}");
        // This is a copy taken under the same lock the handler uses.
        lock (lines) return [.. lines];
    }
}
