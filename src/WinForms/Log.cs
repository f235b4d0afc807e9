namespace WowLauncher;

/// <summary>
/// The launcher's log: a file on disk, plus an in-memory tail of recent lines.
/// </summary>
public static class Log
{
    const int RecentMax = 2000;
    const long RotateAt = 1024 * 1024;

    private static readonly object Gate = new();
    private static readonly List<string> Recent = new();

    public static string Path { get; } = Paths.LogFile;

    /// <summary>False once a write has failed — from then on the log is the in-memory tail.</summary>
    public static bool FileWritable { get; private set; } = true;

    public static void Write(string message)
    {
        var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message;
        lock (Gate)
        {
            Recent.Add(line);
            // Trims from the front so the tail keeps only the newest 2000 lines.
            if (Recent.Count > RecentMax) Recent.RemoveRange(0, Recent.Count - RecentMax);
            try
            {
                // Keep the file readable: past the limit it is moved aside to .old.
                if (File.Exists(Path) && new FileInfo(Path).Length > RotateAt)
                {
                    var old = Path + ".old";
                    // File.Move will not overwrite, so the previous .old has to go first; only one
                    // older file is ever kept.
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(Path, old);
                }
                File.AppendAllText(Path, line + Environment.NewLine, System.Text.Encoding.UTF8);
                // Set back to true on success, so one failed write does not mark the file
                // unwritable for the rest of the session.
                FileWritable = true;
            }
            catch
            {
                FileWritable = false;
            }
        }
    }

    /// <summary>Exception type, message, and the whole stack.</summary>
    public static void Error(string what, Exception ex)
    {
        Write("ERROR  " + what + ": " + ex.GetBaseException().Message);
        // Indents the continuation lines of the stack trace so they stay visually under their
        // ERROR line.
        Write("       " + ex.GetType().Name + " -> " + ex.ToString().Replace("\n", "\n       "));
    }

    public static string Text()
    {
        lock (Gate) return string.Join(Environment.NewLine, Recent);
    }

    /// <summary>One line at the top of each launch, so a pasted log says what build it came from.</summary>
    public static void Banner(string version)
    {
        Write(new string('-', 62));
        Write($"launcher {version} started on {Environment.OSVersion} ({(Environment.Is64BitProcess ? "64" : "32")}-bit)");
        Write("running from " + AppContext.BaseDirectory);
        Write("log file " + Path);
    }
}
