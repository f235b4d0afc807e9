/*
 * Moves a file onto a destination path, replacing any existing file, and counts how each
 * replacement finished. Replace retries ReplaceOnce on Windows after sharing, lock or access
 * failures, sleeping through RetryDelaysMs. ReplaceOnce tries a POSIX-semantics rename through
 * SetFileInformationByHandle on 64-bit Windows. When that call reports the information class
 * unsupported, it falls back to File.Move with overwrite. The static counters are shared across
 * threads and bumped with Interlocked.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace WowLauncher.Services;

internal static class AtomicFile
{
    /// <summary>
    /// When true, ReplaceOnce skips the native rename and uses File.Move.
    /// </summary>
    internal static bool PosixUnavailableForTests;
    /// <summary>
    /// Process-wide counters of native renames, fallback moves and retry sleeps; nothing here
    /// resets them.
    /// </summary>
    internal static int PosixRenames;
    internal static int FallbackMoves;
    internal static int Retries;

    private const uint Delete = 0x00010000;
    private const uint ShareAll = 0x00000007;
    private const uint OpenExisting = 3;
    private const int FileRenameInfoEx = 22;
    private const int ReplaceIfExists = 0x00000001;
    private const int PosixSemantics = 0x00000002;
    private const int ErrorInvalidFunction = 1;
    private const int ErrorNotSupported = 50;
    private const int ErrorInvalidParameter = 87;
    private const int ErrorAccessDenied = 5;
    /// <summary>
    /// The rename buffer offsets assume an 8-byte handle field, so the native path runs only in
    /// 64-bit processes.
    /// </summary>
    private static readonly bool Is64Bit = IntPtr.Size == 8;

    /// <summary>
    /// One delay per retry, so there are at most five attempts; the last failure propagates after
    /// 375 ms of waiting in total.
    /// </summary>
    internal static int[] RetryDelaysMs = { 25, 50, 100, 200 };

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int infoClass, nint info, uint size);

    internal static void Replace(string from, string to)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                ReplaceOnce(from, to);
                return;
            }
            catch (Exception ex) when (OperatingSystem.IsWindows() && IsTransient(ex) && attempt < RetryDelaysMs.Length)
            {
                // The filter admits only transient Windows errors and only while attempt indexes a
                // delay; anything else escapes the loop.
                Interlocked.Increment(ref Retries);
                Thread.Sleep(RetryDelaysMs[attempt]);
            }
        }
    }

    private static void ReplaceOnce(string from, string to)
    {
        if (OperatingSystem.IsWindows() && Is64Bit && !PosixUnavailableForTests && TryPosixRename(from, to))
        {
            Interlocked.Increment(ref PosixRenames);
            return;
        }
        File.Move(from, to, true);
        Interlocked.Increment(ref FallbackMoves);
    }

    /// <summary>
    /// Win32 codes 32 and 33, sharing and lock violations, are read from the low 16 bits of
    /// HResult; missing paths are never retried.
    /// </summary>
    private static bool IsTransient(Exception ex) => ex switch
    {
        FileNotFoundException or DirectoryNotFoundException => false,
        UnauthorizedAccessException => true,
        IOException io => (io.HResult & 0xffff) is 32 or 33,
        _ => false,
    };

    private static string Extended(string path)
    {
        string full = Path.GetFullPath(path);
        // Example: \\server\share\f becomes \\?\UNC\server\share\f and C:\f becomes \\?\C:\f.
        return full.StartsWith(@"\\?\", StringComparison.Ordinal) ? full : full.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + full[2..] : @"\\?\" + full;
    }

    private static bool TryPosixRename(string from, string to)
    {
        // Delete access is enough to rename through the handle, and full sharing tolerates other
        // open handles on the source.
        using var source = CreateFile(Extended(from), Delete, ShareAll, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (source.IsInvalid) { throw Failure(Marshal.GetLastPInvokeError(), from); }
        string destination = Extended(to);
        int bytes = destination.Length * 2;
        // Layout: flags at 0, root handle at 8, name length in bytes at 16, UTF-16 name at 20,
        // two-byte terminator; an 8-char name gives size 38.
        int size = 20 + bytes + 2;
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            // Zeroing leaves the root handle null and terminates the name.
            for (int index = 0; index < size; index++)
            {
                Marshal.WriteByte(buffer, index, 0);
            }

            Marshal.WriteInt32(buffer, 0, ReplaceIfExists | PosixSemantics);
            Marshal.WriteInt32(buffer, 16, bytes);
            Marshal.Copy(destination.ToCharArray(), 0, buffer + 20, destination.Length);
            if (SetFileInformationByHandle(source, FileRenameInfoEx, buffer, (uint)size))
            {
                return true;
            }
            int error = Marshal.GetLastPInvokeError();
            // These codes mean the file system rejects the information class, so the caller falls
            // back to File.Move.
            if (error is ErrorInvalidFunction or ErrorNotSupported or ErrorInvalidParameter)
            {
                return false;
            }
            throw Failure(error, to);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static Exception Failure(int error, string path)
    {
        string message = new Win32Exception(error).Message + " (" + path + ")";
        // An IOException carries the code as its HResult, so IsTransient can classify it; access
        // denied is always retried.
        return error == ErrorAccessDenied ? new UnauthorizedAccessException(message) : new IOException(message, error);
    }
}
