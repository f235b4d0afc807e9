using System.IO.Compression;

namespace WowLauncher.Services;

/// <summary>
/// Settings → Create support package: the launcher's logs, its config and the start report in one
/// zip, each scrubbed of the user's identity first.
/// </summary>
public static class SupportPackage
{
    /// <returns>The zip's path.</returns>
    public static string Create(Platform.IAppPaths paths, Func<string, string> scrub, string startReport, string targetDirectory)
    {
        Directory.CreateDirectory(targetDirectory);
        var zipPath = Path.Combine(targetDirectory, $"launcher-support-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        var files = (Directory.Exists(paths.LogDir) ? Directory.GetFiles(paths.LogDir) : [])
            .Select(f => (Name: "logs/" + Path.GetFileName(f), Path: f))
            .Append((Name: "launcher_config.json", Path: paths.ConfigFilePath))
            .Where(f => File.Exists(f.Path));
        foreach (var (name, path) in files)
            Add(zip, name, scrub(ReadShared(path)));
        Add(zip, "start-report.txt", scrub(startReport));
        return zipPath;
    }

    /// <summary>The last lines of the newest log file; empty without one.</summary>
    public static string LogTail(Platform.IAppPaths paths, int lines)
    {
        var newest = Directory.Exists(paths.LogDir)
            ? new DirectoryInfo(paths.LogDir).GetFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
            : null;
        return newest is null ? "" : string.Join("\n", ReadShared(newest.FullName).Split('\n').TakeLast(lines));
    }

    /// <summary>Read while the logger may still be writing it.</summary>
    private static string ReadShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(stream).ReadToEnd();
    }

    private static void Add(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(text);
    }
}
