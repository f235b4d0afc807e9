namespace WowLauncher;

/// <summary>
/// Knows what a game folder looks like, writes realmlist.wtf, and finds a
/// game folder that was already there.
/// </summary>
public static class GameFolder
{
    public enum Kind
    {
        /// <summary>Wow.exe is here.</summary>
        Game,
        /// <summary>Nothing that matters — empty, or just the launcher.</summary>
        Empty,
        /// <summary>There are files here, but not a game.</summary>
        Occupied,
        /// <summary>Not a folder at all.</summary>
        Missing,
    }

    public const string RealmlistLine = "set realmlist ";

    /// <summary>
    /// The locale folder created when Data\ has no locale folder at all.
    /// </summary>
    public const string DefaultLocale = "enUS";

    public static bool Looks(string dir) =>
        !string.IsNullOrWhiteSpace(dir) && File.Exists(Path.Combine(dir, "Wow.exe"));

    /// <summary>
    /// Whether a folder holds the game, nothing that matters, other files, or does not exist.
    /// </summary>
    public static Kind Classify(string dir)
    {
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            return Kind.Missing;
        if (Looks(dir))
            return Kind.Game;
        // Names are compared after lower-casing, so "Desktop.ini" or "Launcher.json" count as
        // ignorable too.
        var ignorable = new[] { "desktop.ini", "thumbs.db", "launcher.json", "wowlauncher.exe", ".ds_store" };
        // A single subfolder of any kind is enough to make the folder Occupied.
        var inert = !Directory.EnumerateFiles(dir)
                              .Any(f => !ignorable.Contains(Path.GetFileName(f).ToLowerInvariant()))
                 && !Directory.EnumerateDirectories(dir).Any();
        return inert ? Kind.Empty : Kind.Occupied;
    }

    /// <summary>
    /// Where the launcher is, walking up in case it is sitting in a subfolder, and
    /// then the usual places a game is installed. Null if nothing looks like a game.
    /// </summary>
    public static string? Guess()
    {
        // Walks from the launcher folder up to the drive root, so a launcher one or more levels
        // below the game folder still finds it.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
            if (Looks(d.FullName))
                return d.FullName;

        // Drives that are not ready, such as an empty card reader, are skipped before any path is
        // probed.
        foreach (var drive in DriveInfo.GetDrives().Where(x => x.IsReady).Select(x => x.RootDirectory.FullName))
            foreach (var name in new[] { "World of Warcraft 3.3.5a", "World of Warcraft", @"Games\World of Warcraft 3.3.5a", "WoW" })
                try
                {
                    var candidate = Path.Combine(drive, name);
                    if (Looks(candidate)) return candidate;
                }
                catch { /* a drive that will not answer is not worth a dialog */ }
        return null;
    }

    /// <summary>
    /// Puts the realmlist into the locale folders under Data\, using the default locale
    /// when there is none.
    /// </summary>
    /// <returns>Where it was written, for the log.</returns>
    public static string[] WriteRealmlist(string gameDir, string realmlist)
    {
        return WriteRealmlist(gameDir, realmlist, DefaultLocale);
    }

    /// <summary>
    /// The realmlist goes into every Data\xxXX\ that is already there. Only when there
    /// is none is a folder for the given default locale created.
    /// </summary>
    /// <returns>Where it was written, for the log.</returns>
    public static string[] WriteRealmlist(string gameDir, string realmlist, string defaultLocale)
    {
        // Returns one path per file actually written, so the caller can log every locale that now
        // points at the new server.
        var written = new List<string>();
        var data = Path.Combine(gameDir, "Data");
        var locales = Directory.Exists(data)
            ? Directory.GetDirectories(data).Where(d => Path.GetFileName(d).Length == 4).ToArray()
            : Array.Empty<string>();
        // Runs both when Data\ is absent and when it has no four-letter folder; CreateDirectory
        // also makes Data\ itself in the first case.
        if (locales.Length == 0)
        {
            var d = Path.Combine(data, defaultLocale);
            Directory.CreateDirectory(d);
            locales = new[] { d };
        }
        foreach (var d in locales)
        {
            var file = Path.Combine(d, "realmlist.wtf");
            // Each file is overwritten whole with a single line, so any other lines in an existing
            // realmlist.wtf are lost.
            File.WriteAllText(file, RealmlistLine + realmlist + Environment.NewLine, System.Text.Encoding.ASCII);
            written.Add(file);
        }
        return written.ToArray();
    }

    /// <summary>What the first realmlist found under Data\ points at, or null if there is not one.</summary>
    public static string? CurrentRealmlist(string gameDir)
    {
        var data = Path.Combine(gameDir, "Data");
        if (!Directory.Exists(data)) return null;
        // Unlike the writer, this looks in every subfolder regardless of name length, and returns
        // the first match in whatever order the file system lists them.
        foreach (var loc in Directory.GetDirectories(data))
        {
            var f = Path.Combine(loc, "realmlist.wtf");
            if (!File.Exists(f)) continue;
            foreach (var line in File.ReadAllLines(f))
            {
                var t = line.Trim();
                if (t.StartsWith(RealmlistLine, StringComparison.OrdinalIgnoreCase))
                    return t[RealmlistLine.Length..].Trim();
            }
        }
        return null;
    }

    /// <summary>
    /// Whatever WTF\Config.wtf sets the realmlist to, if it says anything; otherwise null.
    /// </summary>
    public static string? ConfigOverride(string gameDir)
    {
        var f = Path.Combine(gameDir, "WTF", "Config.wtf");
        if (!File.Exists(f)) return null;
        foreach (var line in File.ReadAllLines(f))
        {
            var t = line.Trim();
            // The prefix is matched case-insensitively, so "set realmlist " and "SET realmList "
            // both hit; surrounding quotes are stripped from the value.
            if (t.StartsWith("SET realmList ", StringComparison.OrdinalIgnoreCase))
                return t["SET realmList ".Length..].Trim().Trim('"');
        }
        return null;
    }
}
