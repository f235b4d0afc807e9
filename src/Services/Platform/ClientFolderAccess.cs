using System.Security;

namespace WowLauncher.Services.Platform;

// Can the launcher still change the client folder it launches from.
public sealed record FolderAccessResult(bool Writable, string? Problem)
{
    public static readonly FolderAccessResult Ok = new(true, "");
}

public static class ClientFolderAccess
{
    // The folder itself, `WTF` if there is one, and the two files a launcher rewrites on its own (`Config.wtf` and `realmlist.wtf`). Either file may not exist yet.
    public static FolderAccessResult Check(string directory) => Check(directory, createProbe: ProbeCreate, openForWrite: ProbeOpenForWrite);

    /// <summary>
    /// Probes run in order: the folder, `WTF`, then each existing file; the first failure decides
    /// the result.
    /// </summary>
    internal static FolderAccessResult Check(string directory, Action<string> createProbe, Action<string> openForWrite)
    {
        // Rejected before any file system call, so blanks never reach `Path.Combine`.
        if (string.IsNullOrWhiteSpace(directory))
        {
            return new FolderAccessResult(false, "no folder");
        }

        try
        {
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            createProbe(directory);
            string wtf = Path.Combine(directory, "WTF");
            // Without `WTF`, its `Config.wtf` can't exist and is skipped below.
            if (Directory.Exists(wtf))
            {
                createProbe(wtf);
            }

            foreach (string file in new[] { Path.Combine(wtf, "Config.wtf"), Path.Combine(directory, "realmlist.wtf") })
            {
                if (!File.Exists(file))
                {
                    continue;
                }

                // Checked first so the reason names the file.
                if ((File.GetAttributes(file) & FileAttributes.ReadOnly) != 0)
                {
                    return new FolderAccessResult(false, file + " is read-only");
                }
                openForWrite(file);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
        {
            return new FolderAccessResult(false, ex.Message);
        }
        catch (IOException ex) when (!IsSharingViolation(ex))
        {
            // Includes missing-directory and too-long-path errors; only sharing and lock
            // violations fall through to the next catch.
            return new FolderAccessResult(false, ex.Message);
        }
        catch (IOException)
        {
            // It's in use by somebody else - a launcher that hasn't been closed yet, for instance.
            return FolderAccessResult.Ok;
        }
        catch (Exception ex) when (ex is NotSupportedException or ArgumentException)
        {
            return new FolderAccessResult(false, ex.Message);
        }

        return FolderAccessResult.Ok;
    }

    const int ERROR_SHARING_VIOLATION = 32;
    const int ERROR_LOCK_VIOLATION = 33;

    /// <summary>
    /// The low 16 bits hold the Win32 code: 0x80070020 gives 32.
    /// </summary>
    static bool IsSharingViolation(IOException ex) => (ex.HResult & 0xFFFF) is ERROR_SHARING_VIOLATION or ERROR_LOCK_VIOLATION;

    static void ProbeCreate(string dir)
    {
        // A fresh GUID name can't clash with an existing file or another check running at the same
        // time.
        string probe = Path.Combine(dir, $".wl-write-check-{Guid.NewGuid():N}");
        File.WriteAllBytes(probe, [0]);
        File.Delete(probe);
    }

    // Opened, and shut again, not held - the game is the one who writes to them later.
    // `FileShare.ReadWrite` so being busy is a different problem, which isn't this one's business.
    static void ProbeOpenForWrite(string file)
    {
        // `FileMode.Open` never creates a missing file.
        using (new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
        {
        }
    }

    // A folder that doesn't exist, or one with nothing in it yet - either can be created and the client will still find it.
    public static string SuggestedMoveTarget(string home, int build)
    {
        string package = LibraryNames.PackageDir(build);
        string root = LibraryNames.DefaultRoot(home);
        string first = Path.Combine(root, package);

        // Tries `package`, then `package-2` up to `package-99`.
        for (int n = 2; n < 100 && !IsFreeOrEmpty(first); n++)
        {
            first = Path.Combine(root, $"{package}-{n}");
        }
        return first;
    }

    static bool IsFreeOrEmpty(string dir)
    {
        try
        {
            if (File.Exists(dir))
            {
                return false;
            }

            return !Directory.Exists(dir) || !Directory.EnumerateFileSystemEntries(dir).Any();
        }
        catch (Exception)
        {
            // Any error counts as taken, so the search moves on.
            return false;
        }
    }
}
