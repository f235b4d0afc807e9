using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace WowLauncher.Services.Platform;

// Finds existing files in the game folder that this process cannot write,
// so the caller can deal with them before extracting an archive over them.
public static class InstallFolderProbe {
    // Test seam: a non-null verdict replaces the ACL query, so tests can pin
    // every verdict shape without depending on the host process's real
    // groups/rights.
    internal static System.Func<string, bool?>? ReadOnlyVerdictOverride;

    // Rights needed to replace a read-only file: write data and write
    // attributes (to clear the read-only flag).
    internal const int RequiredForReadOnlyReplace = (int)(FileSystemRights.WriteData
                                                          | FileSystemRights.WriteAttributes);
    internal const int WriteDataBit = (int)FileSystemRights.WriteData;
    internal const int WriteAttributesBit = (int)FileSystemRights.WriteAttributes;

    public static string? FirstUnwritableExistingFile(string dir)
        => FirstUnwritableExistingFile(dir, OpenForWrite, ReadOnlyVerdict);

    internal static string? FirstUnwritableExistingFile(
        string dir,
        System.Action<string> openForWrite,
        System.Func<string, bool?>? readOnlyVerdict = null)
    {
        // Any I/O hiccup here (listing or per-file) means the folder can't be
        // positively diagnosed as unwritable, so it reports nothing.
        try
        {
            // A blank or missing folder reports nothing rather than a blocked file.
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return null;
            // Only files directly in dir are checked; subfolders are not descended into.
            foreach (var file in Directory.EnumerateFiles(dir))
            {
                if (IsBlocked(file, openForWrite, readOnlyVerdict))
                    return file;
            }
        }
        catch (System.Exception) { /* fall through → null */ }
        return null;
    }

    // Only the extraction's own targets are probed, never the whole folder:
    // a stray read-only file the archive never touches must not block the
    // install. Targets escaping destDir, missing targets and preserved
    // entries are skipped.
    public static string? FirstUnwritableTarget(
        string destDir,
        IEnumerable<string> relativePaths,
        System.Func<string, bool>? isPreserved = null)
        => FirstUnwritableTarget(destDir, relativePaths, isPreserved, OpenForWrite, ReadOnlyVerdict);

    internal static string? FirstUnwritableTarget(
        string destDir,
        IEnumerable<string> relativePaths,
        System.Func<string, bool>? isPreserved,
        System.Action<string> openForWrite,
        System.Func<string, bool?>? readOnlyVerdict)
    {
        try
        {
            // An invalid destDir makes GetFullPath throw, which also ends in null.
            var destFull = Path.GetFullPath(destDir);
            foreach (var rel in relativePaths)
            {
                var target = DownloadService.ZipEntryTarget(destFull, rel);
                if (target == null) continue;           // escapes destDir — NEVER probed
                if (!File.Exists(target)) continue;     // nothing to overwrite
                if (isPreserved != null && isPreserved(rel)) continue;
                if (IsBlocked(target, openForWrite, readOnlyVerdict))
                    return target;
            }
        }
        catch (System.Exception) { }
        return null;
    }

    public static string? FirstUnwritableInExtractionRoots(string installDir)
    {
        // Roots are tried in order, install folder first, and the first blocked file found wins.
        foreach (var root in ExtractionRoots(installDir))
        {
            var blocked = FirstUnwritableExistingFile(root);
            if (blocked != null) return blocked;
        }
        return null;
    }

    // Two-step write probe: (1) a file with the read-only attribute is
    // blocked only when the ACL verdict says the flag cannot be cleared and
    // the data replaced; (2) otherwise a write-intent open of the file proves
    // access for this process's token. A sharing violation from another
    // process is not treated as unwritable.
    private static bool IsBlocked(string file, System.Action<string> openForWrite, System.Func<string, bool?>? readOnlyVerdict)
    {
        try
        {
            // A read-only file would fail the write open below with access denied even when its
            // flag could be cleared, so only the ACL verdict decides it. A null verdict
            // (non-Windows or unreadable ACL) leaves it unblocked.
            if ((File.GetAttributes(file) & FileAttributes.ReadOnly) != 0)
                return readOnlyVerdict != null && readOnlyVerdict(file) == false;
            openForWrite(file);
        }
        catch (System.UnauthorizedAccessException)
        {
            return true;          // access denied
        }
        catch (System.IO.IOException)
        {
            // sharing violation from another process ≠ unwritable-by-policy
        }
        return false;
    }

    // Opens the existing file for writing and closes it again without
    // changing its contents.
    private static void OpenForWrite(string file)
    {
        // FileMode.Open never creates or truncates. A file deleted since the existence check
        // throws FileNotFoundException, an IOException, so it counts as writable.
        using var _ = new FileStream(file, FileMode.Open, FileAccess.Write,
                                     FileShare.Read | FileShare.Write | FileShare.Delete);
    }

    // Override first; otherwise the ACL verdict on Windows and no verdict
    // elsewhere.
    private static bool? ReadOnlyVerdict(string file)
    {
        // Read once into a local so that a concurrent reset to null between the check and the call
        // cannot throw.
        var verdictOverride = ReadOnlyVerdictOverride;
        if (verdictOverride != null) return verdictOverride(file);
        if (!System.OperatingSystem.IsWindows()) return null;
        return WindowsReadOnlyVerdict(file);
    }

    // Reads the file's DACL and evaluates it against the current user's SID
    // and group SIDs. Any failure yields no verdict (null).
    [SupportedOSPlatform("windows")]
    private static bool? WindowsReadOnlyVerdict(string file)
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();

            // Principals carried by this process: our own user SID and the
            // resolved group SIDs.
            var principals = new HashSet<SecurityIdentifier>();
            if (identity.User is not null) principals.Add(identity.User);
            var groups = identity.Groups;
            if (groups is not null)
                foreach (var grp in groups)
                    if (grp is SecurityIdentifier groupSid) principals.Add(groupSid);

            var security = new FileInfo(file).GetAccessControl(AccessControlSections.Access);
            var aces = new List<(bool Allow, int Rights, bool Carried)>();
            // Explicit and inherited rules are both read, translated to SIDs so they can be
            // matched against the principal set.
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                aces.Add((
                    rule.AccessControlType == AccessControlType.Allow,
                    (int)rule.FileSystemRights,
                    rule.IdentityReference is SecurityIdentifier aceSid && principals.Contains(aceSid)
                ));
            return AclAllows(aces, RequiredForReadOnlyReplace);
        }
        catch (System.Exception)
        {
            // Null makes IsBlocked leave the read-only file unblocked.
            return null;
        }
    }

    // Walks the ACEs in order, considering only those whose SID this process
    // carries: allow ACEs accumulate granted rights, and a deny ACE that hits
    // a needed bit not yet granted aborts. The verdict is whether every
    // needed bit ends up granted.
    internal static bool AclAllows(
        System.Collections.Generic.IEnumerable<(bool Allow, int Rights, bool Carried)> aces,
        int needed)
    {
        int granted = 0;
        foreach (var (allow, rights, carried) in aces)
        {
            if (!carried) continue;
            if (allow)
            {
                granted |= rights;
            }
            else if ((rights & needed & ~granted) != 0)
            {
                // ACE order matters: an allow earlier in the list shields its bits from a later
                // deny. With needed WriteData|WriteAttributes, an allow of WriteData followed by a
                // deny of both still aborts, because WriteAttributes was not yet granted.
                return false;   // deny by a carried SID intersecting needed bits → abort
            }
        }
        // An empty list, or one with no carried ACEs, grants 0, so any nonzero need yields false.
        return (granted & needed) == needed;
    }

    // Roots from which a ZIP may extract: the install folder itself and, when
    // it is an underscore-named folder (e.g. _retail_) directly inside a
    // "World of Warcraft" folder that has a parent of its own, that
    // "World of Warcraft" folder too. Pure path logic — no file access.
    public static IReadOnlyList<string> ExtractionRoots(string installDir)
    {
        var roots = new List<string>();
        if (string.IsNullOrWhiteSpace(installDir)) return roots;

        // Added as given, before normalization, so it stays a root even if GetFullPath throws.
        roots.Add(installDir);
        try
        {
            // Without the trim, a trailing separator makes GetDirectoryName return the folder
            // itself, so "_retail_\" would look like its own parent.
            var full = Path.GetFullPath(installDir).TrimEnd('\\', '/');
            var parent = Path.GetDirectoryName(full);
            var grandParent = parent is null ? null : Path.GetDirectoryName(parent);
            if (parent is not null
                && grandParent is not null
                && Path.GetFileName(parent).Equals("World of Warcraft", System.StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(full).StartsWith("_", System.StringComparison.Ordinal))
            {
                roots.Add(parent);
            }
        }
        catch (System.Exception) { }
        return roots;
    }
}
