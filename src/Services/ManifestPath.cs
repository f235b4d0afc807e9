namespace WowLauncher.Services;

/// <summary>
/// Turns a manifest's wire path (always '/' separators) into a path on
/// this machine. '\' is an ordinary character in a Unix file name —
/// <c>Path.Combine</c> leaves it alone — so it is only treated as a
/// separator on Windows.
/// </summary>
public static class ManifestPath
{
    /// <summary>
    /// The local path for a wire path: '/' always becomes the
    /// platform's separator; '\' becomes one only on Windows, where it
    /// already is. On any other system a backslash stays part of the
    /// name.
    /// </summary>
    public static string ToLocal(string wirePath)
    {
        // A null or empty path is returned unchanged.
        if (string.IsNullOrEmpty(wirePath)) return wirePath;
        var local = wirePath.Replace('/', Path.DirectorySeparatorChar);
        // On Windows both separators become '\'. Elsewhere a backslash stays in the name, so
        // "a/b\c" gives "a\b\c" on Windows and "a/b\c" on Linux.
        if (System.OperatingSystem.IsWindows())
            local = local.Replace('\\', Path.DirectorySeparatorChar);
        return local;
    }

    /// <summary>
    /// Whether a wire path holds a '\' where the wire separator is '/'.
    /// This does not validate the rest of the path.
    /// </summary>
    public static bool ViolatesSeparatorRule(string wirePath)
        => !string.IsNullOrEmpty(wirePath) && wirePath.Contains('\\', StringComparison.Ordinal);
}
