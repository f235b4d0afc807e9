using System.Collections.Generic;

namespace WowLauncher.Services.Platform;

/// <summary>
/// Outcome of copying a client directory: success flag, error text, copied
/// file and byte counts, skipped links, and how many files were verified
/// against the manifest and against the source.
/// </summary>
public sealed record ClientCopyResult(
    bool Ok,
    string Error,
    int Files,
    long Bytes,
    int SkippedLinks,
    int VerifiedAgainstManifest = 0,
    int VerifiedAgainstSource = 0,
    IReadOnlyList<string>? CriticalLinks = null,
    IReadOnlyList<string>? SkippedLinkPaths = null)
{
    /// <summary>
    /// Every count is zero and both link lists are null on failure, so callers must check Ok before
    /// reading counts and treat null lists as empty.
    /// </summary>
    public static ClientCopyResult Failed(string error)
        => new(false, error, 0, 0L, 0, 0, 0, null, null);
}
