using System.Diagnostics;
using System.IO;

namespace WowLauncher.Services.SettingsSync;

/// <summary>
/// Exclusive sidecar lock for one or more account-data directories.
///
/// One lock file per distinct directory passed in, always taken in ordinal-path order. Dispose closes every handle
/// and any held lock with it. If a later acquisition fails the earlier handles are closed and TryAcquireAllAsync
/// returns null: no blocking wait holding one directory while waiting on another.
///
/// Not taken when file locking is disabled for the process (DOTNET_SYSTEM_IO_DISABLEFILELOCKING), where a hold
/// would be a false success.
/// </summary>
public sealed class AccountDataLock : IDisposable
{
    /// <summary>Name of the sidecar lock file inside a realm directory.</summary>
    public const string FileName = ".st-sync.lock";

    /// <summary>Default bounded wait for acquiring the lock.</summary>
    public static readonly TimeSpan DefaultWait = TimeSpan.FromSeconds(2);

    readonly List<FileStream> _held;

    /// <summary>
    /// Whether the process runs without real file locking, where holds would be a false success. Both the
    /// runtime switch and the environment variable are honoured.
    /// </summary>
    public static bool FileLockingDisabled =>
        AppContext.TryGetSwitch("System.IO.DisableFileLocking", out var set) && set
        || IsTrue(Environment.GetEnvironmentVariable("DOTNET_SYSTEM_IO_DISABLEFILELOCKING"));

    /// <summary>True for the "1"/"true" spellings, ignoring case and surrounding space.</summary>
    internal static bool IsTrue(string? value) =>
        value is not null && (value.Trim() == "1" || value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Acquire exclusively on every distinct realm directory, in ordinal-path order, so two processes locking an
    /// overlapping set of directories never block on opposite ends. The returned AccountDataLock holds every lock;
    /// Dispose releases all of them.
    ///
    /// Any failure after a successful open (such as cancellation) closes the handles opened before it and
    /// propagates.
    /// </summary>
    public static async Task<AccountDataLock?> TryAcquireAllAsync(IEnumerable<string> realmDirs, TimeSpan wait,
        CancellationToken ct, Func<bool>? fileLockingDisabled = null)
    {
        if (fileLockingDisabled is null ? FileLockingDisabled : fileLockingDisabled())
            return null;
        var held = new List<FileStream>();
        var clock = Stopwatch.StartNew();
        // Full paths without a trailing separator make "x" and "x/" one entry, so the same
        // directory is never opened twice. Ordinal ordering gives every process the same order.
        foreach (var dir in realmDirs
                     .Select(d => Path.TrimEndingDirectorySeparator(Path.GetFullPath(d)))
                     .Distinct()
                     .OrderBy(d => d, StringComparer.Ordinal))
        {
            FileStream? stream;
            try
            {
                // The wait bounds the whole set, not each directory: with the 2 s default, if
                // earlier locks took 1.5 s this one gets 0.5 s. Once the time is spent, the
                // remaining wait is zero or negative and TryOpenAsync makes a single attempt.
                stream = await TryOpenAsync(Path.Combine(dir, FileName), wait - clock.Elapsed, ct)
                    .ConfigureAwait(false);
            }
            catch
            {
                foreach (var h in held)
                    h.Dispose();
                throw;
            }
            if (stream is null)
            {
                foreach (var h in held)
                    h.Dispose();
                return null;
            }
            held.Add(stream);
        }
        // An empty directory list gives a non-null lock that holds nothing.
        return new AccountDataLock(held);
    }

    AccountDataLock(List<FileStream> held)
    {
        _held = held;
    }

    /// <summary>
    /// One exclusive open-create attempt per 25 ms until success, a non-lock error, or the elapsed-time deadline.
    /// </summary>
    static async Task<FileStream?> TryOpenAsync(string path, TimeSpan wait, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                // FileShare.None is the lock itself. OpenOrCreate makes the first run create the
                // file, and Dispose never deletes it.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (clock.Elapsed < wait)
            {
                // Cancellation throws here, and the caller's catch closes the handles it already
                // holds.
                await Task.Delay(25, ct).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // After the wait, contention yields null rather than an exception.
                return null;
            }
        }
    }

    public void Dispose()
    {
        foreach (var h in _held)
            h.Dispose();
        // Clearing the list makes a second Dispose a no-op.
        _held.Clear();
    }
}
