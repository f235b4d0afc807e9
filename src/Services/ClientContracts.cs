/*
 * Contracts for client installs. One verifies the files in an install directory against a
 * manifest, with optional progress reporting. The other locates, identifies, configures and
 * launches Wow.exe.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WowLauncher.Models;

namespace WowLauncher.Services;

public interface IClientVerifyService
{
    Task<VerifyReport> VerifyAsync(string installDir, ClientFileManifest manifest, IProgress<VerifyProgress>? progress = null, CancellationToken ct = default);
}

public interface IClientService
{
    /// Resolve Wow.exe. configuredPath overrides auto-search.
    string? FindWowExe(string? configuredPath = null);
    /// <summary>
    /// installs maps a game build to a path, the same shape DetectInstalls returns, and the result
    /// is nullable.
    /// </summary>
    string? FindWowExeForBuild(int gameBuild, IReadOnlyDictionary<int, string> installs);
    /// Every known WoW install, keyed by gameBuild.
    IReadOnlyDictionary<int, string> DetectInstalls(IReadOnlyDictionary<int, string> known);
    /// <summary>
    /// The result is nullable, so a directory whose build can't be determined can yield null.
    /// </summary>
    int? DetectBuild(string wowDirectory);
    bool IsGameRunning();
    void SetRealmlist(string wowDirectory, string realmlistAddress);
    void ConfigureClient(string wowDirectory, string locale, string realmlistAddress);
    Task<WowLauncher.Services.Platform.GameLaunchResult> LaunchAsync(string wowExePath);
}
