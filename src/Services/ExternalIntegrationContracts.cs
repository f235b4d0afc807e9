/*
 * Contracts for outside data the launcher uses: news, per-locale language packs for a client
 * directory, armory character rosters per realm, and profile sync. Enums name each one's possible
 * states or outcomes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WowLauncher.Models;

namespace WowLauncher.Services;

public interface INewsService
{
    Task<IReadOnlyList<NewsItem>> GetNewsAsync(bool force = false, CancellationToken ct = default);
}

public interface ILanguagePackService
{
    /// <summary>
    /// State is synchronous and rates the locale against the pack as one LanguagePackState value.
    /// UpdateAsync and EnsureAsync do the asynchronous work, accept a gameRunning flag and report
    /// DownloadProgress.
    /// </summary>
    LanguagePackState State(string clientDir, string locale, ManifestLanguagePack pack);
    Task<WowLauncher.Core.Services.VanillaLocaleResult> UpdateAsync(string clientDir, string locale, ManifestLanguagePack pack,
        bool gameRunning = false, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default);

    /// Locales installed under the client's Data directory, sorted.
    IReadOnlyList<string> Installed(string clientDir);

    /// The installed locale the client loads, or <c>""</c> when none is present.
    string Active(string clientDir);

    /// Brings <paramref name="locale"/> in line with the pack on this install.
    Task<WowLauncher.Core.Services.VanillaLocaleResult> EnsureAsync(string clientDir, string locale, ManifestLanguagePack pack,
        bool gameRunning = false, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default);
}

public enum LanguagePackState
{
    NotInstalled,
    UpToDate,
    Outdated,
    OriginUnknown,
    NothingOffered,
}

public interface IArmoryService
{
    Task<ArmoryRoster> GetCharactersAsync(string realmId, CancellationToken ct = default);
}

public enum ArmoryStatus
{
    Ok,
    SignedOut,
    Unavailable,
}

public interface IProfileSyncService
{
    Task<ProfileSyncOutcome> SyncAsync(CancellationToken ct = default);
}

/// <summary>
/// Skipped is a separate outcome from UpToDate, SignedOut and Unavailable, so callers can tell each
/// case apart.
/// </summary>
public enum ProfileSyncOutcome
{
    Skipped,
    UpToDate,
    Synced,
    SignedOut,
    Unavailable,
}
