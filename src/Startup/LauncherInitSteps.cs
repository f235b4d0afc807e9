using Serilog;
using WowLauncher.Localization;
using WowLauncher.Services;
using WowLauncher.Services.Platform;

namespace WowLauncher.Startup;

/// <summary>The start steps the splash runs, in order, and their shared limits.</summary>
public static class LauncherInitSteps
{
    /// <summary>How long one network step may take.</summary>
    public static TimeSpan NetworkBudget { get; } = TimeSpan.FromSeconds(10);

    /// <summary>The limits a launcher update download runs under.</summary>
    public static TransferLimits UpdateLimits { get; } = new();

    public static IReadOnlyList<InitStep> Build(IAppPaths paths, IConfigService config, InitFacts facts) => new[]
    {
        new InitStep("folders", Loc.T("Init_Status_Folders"), gatesLogin: true, _ =>
        {
            paths.EnsureDirectories();
            return Task.FromResult(paths.ConfigDir);
        }),
        new InitStep("config", Loc.T("Init_Status_Config"), gatesLogin: true, _ =>
        {
            facts.Config = config.Load();
            return Task.FromResult(paths.ConfigFilePath);
        }),
    };

    /// <summary>The start steps and then the launcher update check, whose newer version lands in update.Notice.</summary>
    public static IReadOnlyList<InitStep> Build(IAppPaths paths, IConfigService config, InitFacts facts,
        IManifestService manifests, UpdateService update) =>
    [
        .. Build(paths, config, facts),
        InitStep.WithContext("update", Loc.T("Init_Status_Update"), gatesLogin: false, async context =>
        {
            using var check = new ShellSelfUpdate(manifests, context.Unbudgeted);
            var (started, _) = await check.ApplyAsync(update, context.Report, context.Unbudgeted, Log.Logger);
            facts.UpdateSwapStarted = started;
            return update.Notice?.Version ?? "";
        }),
    ];
}
