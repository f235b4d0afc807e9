using System.Text;

namespace WowLauncher.Services.Platform;

/// <summary>The game client's executable in a folder, and the build its version resource names.</summary>
public static class ClientVersion
{
    public static readonly string[] ExeNames = ["Wow.exe"];

    private static readonly byte[] FileVersionKey = Encoding.Unicode.GetBytes("FileVersion\0");

    /// <summary>The client executable in the folder (any letter case), or null.</summary>
    public static string? FindExe(string directory)
    {
        try
        {
            return Directory.Exists(directory)
                ? Directory.EnumerateFiles(directory).FirstOrDefault(f => ExeNames.Contains(Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The last number of the executable's FileVersion ("1.12.1.5875" gives 5875); null without an
    /// executable or a readable version.
    /// </summary>
    public static int? DetectBuild(string directory)
    {
        if (FindExe(directory) is not { } exe) return null;
        byte[] image;
        try { image = File.ReadAllBytes(exe); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }

        // The version resource keeps "FileVersion" and its value as UTF-16 strings, the value
        // after the key's padding to four bytes.
        var at = image.AsSpan().IndexOf(FileVersionKey);
        if (at < 0) return null;
        at += FileVersionKey.Length;
        while (at + 1 < image.Length && image[at] == 0 && image[at + 1] == 0) at += 2;
        var value = new StringBuilder();
        for (; at + 1 < image.Length && (image[at] | image[at + 1]) != 0; at += 2) value.Append((char)(image[at] | image[at + 1] << 8));
        return int.TryParse(value.ToString().Split('.', ',').Last().Trim(), out var build) && build > 0 ? build : null;
    }
}
