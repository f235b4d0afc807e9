using System.Collections.Generic;

namespace WowLauncher.Services.Platform;

/// <summary>
/// Folder links found in a client directory, split into critical ones and
/// the rest.
/// </summary>
public sealed record ClientFolderLinks(
    IReadOnlyList<string> Critical,
    IReadOnlyList<string> Other)
{
    /// <summary>
    /// True when either list has at least one entry; both lists must be non-null.
    /// </summary>
    public bool Any => Critical.Count > 0 || Other.Count > 0;
}
