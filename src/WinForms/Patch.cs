namespace WowLauncher;

/// <summary>
/// An optional client patch, published under the optional prefix of the content index and listed
/// in its readme, one per line: <c>Name | Credit | file1, file2</c>. Enabled files sit in Data and
/// are loaded by the game; disabled ones wait in Data/Patches.
/// </summary>
public sealed class Patch
{
    public enum State { NotInstalled, Disabled, Enabled, Partial }

    /// <summary>Index paths of optional content start with this; SyncPlan never fetches them.</summary>
    public const string Prefix = "optional/";

    public string Name = "";
    public string? Credit;
    public List<string> Files = new();
    public long Bytes { get; set; }

    public static bool IsOptional(string indexPath)
        => !string.IsNullOrEmpty(indexPath) && indexPath.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Blank lines and lines starting with '#' are skipped, as is a line that names no file.</summary>
    public static List<Patch> Parse(string readmeText)
    {
        var list = new List<Patch>();
        foreach (var raw in readmeText.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            var parts = line.Split('|').Select(s => s.Trim()).ToArray();
            if (parts.Length < 3) continue;
            var files = parts[2].Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            if (parts[0].Length == 0 || files.Count == 0) continue;
            list.Add(new Patch { Name = parts[0], Credit = parts[1].Length == 0 ? null : parts[1], Files = files });
        }
        return list;
    }

    static string Data(string gameDir) => Path.Combine(gameDir, "Data");
    static string Waiting(string gameDir) => Path.Combine(gameDir, "Data", "Patches");

    /// <summary>Enabled when every file is in Data, Disabled when every file waits in Data/Patches.</summary>
    public static State StateOf(Patch p, string? gameDir)
    {
        if (string.IsNullOrWhiteSpace(gameDir)) return State.NotInstalled;
        int on = p.Files.Count(f => File.Exists(Path.Combine(Data(gameDir!), f)));
        int off = p.Files.Count(f => File.Exists(Path.Combine(Waiting(gameDir!), f)));
        if (on == p.Files.Count) return State.Enabled;
        if (off == p.Files.Count && on == 0) return State.Disabled;
        return on + off == 0 ? State.NotInstalled : State.Partial;
    }

    /// <summary>Moves the files from Data/Patches into Data. Throws when the client holds them open.</summary>
    public static string Enable(Patch p, string gameDir)
        => $"{p.Name} enabled ({Move(p, Waiting(gameDir), Data(gameDir))} file(s) moved)";

    /// <summary>Moves the files from Data into Data/Patches, where the client does not load them.</summary>
    public static string Disable(Patch p, string gameDir)
        => $"{p.Name} disabled ({Move(p, Data(gameDir), Waiting(gameDir))} file(s) moved)";

    static int Move(Patch p, string from, string to)
    {
        Directory.CreateDirectory(to);
        int moved = 0;
        foreach (var f in p.Files)
        {
            string src = Path.Combine(from, f), dst = Path.Combine(to, f);
            if (!File.Exists(src) || File.Exists(dst)) continue;
            File.Move(src, dst);
            moved++;
        }
        return moved;
    }

    /// <summary>A download lands disabled, to be enabled when the player wants it.</summary>
    public static string DownloadTarget(string gameDir, string file) => Path.Combine(Waiting(gameDir), file);

    public static string Human(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / 1073741824.0:0.00} GB",
        >= 1L << 20 => $"{bytes / 1048576.0:0.0} MB",
        >= 1L << 10 => $"{bytes / 1024.0:0} KB",
        _ => $"{bytes} bytes",
    };
}
