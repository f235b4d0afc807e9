namespace WowLauncher;

/// <summary>
/// Where the launcher keeps its files. Beside the exe when that folder is writable (portable),
/// otherwise in the user's local application data. Log reads LogFile while it initialises, so
/// nothing here may write to the log.
/// </summary>
public static class Paths
{
    static readonly string AppDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    public static bool Portable { get; } = Writable(AppDir);

    public static string Root { get; } = Folder(Portable ? AppDir
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WowLauncher"));

    /// <summary>The portable settings file name; GameFolder ignores it beside the game.</summary>
    public static string Settings => Path.Combine(Root, "launcher.json");
    public static string LogFile => Path.Combine(Root, "launcher.log");
    public static string Verified => Path.Combine(Root, "verified.json");
    public static string Downloads => Folder(Path.Combine(Root, "downloads"));
    public static string Updates => Folder(Path.Combine(Root, "updates"));

    /// <summary>The running launcher (under Mono the process module is mono itself, not this exe).</summary>
    public static string Exe => Application.ExecutablePath;

    /// <summary>
    /// Set when an installed launcher found the settings of an earlier portable run beside the
    /// exe and carried them over; null otherwise.
    /// </summary>
    public static string? MigrationNote { get; } = Migrate();

    static string? Migrate()
    {
        var old = Path.Combine(AppDir, "launcher.json");
        if (Portable || !File.Exists(old) || File.Exists(Settings)) return null;
        try { File.Copy(old, Settings); return "settings carried over from " + old; }
        catch (Exception ex) { return "could not carry over " + old + ": " + ex.Message; }
    }

    static bool Writable(string dir)
    {
        try
        {
            var probe = Path.Combine(dir, ".write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    static string Folder(string dir)
    {
        try { Directory.CreateDirectory(dir); } catch { }
        return dir;
    }
}
