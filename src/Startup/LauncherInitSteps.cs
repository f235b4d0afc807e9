using WowLauncher.Localization;
using WowLauncher.Services;
using WowLauncher.Services.Platform;

namespace WowLauncher.Startup;

/// <summary>The start steps the splash runs, in order, and their shared limits.</summary>
public static class LauncherInitSteps
{
    /// <summary>How long one network step may take.</summary>
    public static TimeSpan NetworkBudget { get; } = TimeSpan.FromSeconds(10);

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
            facts.Installs = facts.Config.ClientInstalls;
            return Task.FromResult(paths.ConfigFilePath);
        }),
    };
}
