/*
 * Runs SplashViewModel.RunAsync over StartupWork in two ways. With the launcher's real steps from
 * LauncherInitSteps.Build, it checks that every status text is shown in step order and that the
 * steps created the log folder and filled InitFacts.Config. With two hand-made steps, a step that
 * outlasts its budget is reported Failed while the next step still runs and reports Done.
 */
using WowLauncher.Services;
using WowLauncher.Services.Platform;
using WowLauncher.Startup;
using WowLauncher.ViewModels;
using Xunit;

namespace WowLauncher.Tests;

public sealed class StartupTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("wl-start-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Start_ShowsEachStepsText_PreparesTheFolders_AndReadsTheConfig()
    {
        var paths = AppPaths.UnderRoot(_root);
        var facts = new InitFacts();
        var steps = LauncherInitSteps.Build(paths, new ConfigService(paths), facts);
        var shown = new List<string>();
        var splash = new SplashViewModel("v1");

        var outcome = await splash.RunAsync(new StartupWork(steps, shown.Add), CancellationToken.None);

        Assert.Equal(StartupOutcome.Completed, outcome);
        Assert.Equal(steps.Select(s => s.StatusText), shown);
        Assert.True(Directory.Exists(paths.LogDir));
        Assert.NotNull(facts.Config);
    }

    [Fact]
    public async Task StepPastItsBudget_IsReportedFailed_AndTheNextStepStillRuns()
    {
        // Task.Delay with an infinite time ends only through its token, so only the 50 ms budget
        // can stop the first step.
        var steps = new[]
        {
            new InitStep("slow", "slow", false, async ct => { await Task.Delay(Timeout.Infinite, ct); return ""; },
                TimeSpan.FromMilliseconds(50)),
            new InitStep("next", "next", false, _ => Task.FromResult("ok")),
        };
        var work = new StartupWork(steps, _ => { });

        var outcome = await new SplashViewModel("v1").RunAsync(work, CancellationToken.None);

        Assert.Equal(StartupOutcome.Completed, outcome);
        Assert.Equal(InitStepState.Failed, work.Reports[0].State);
        // The report keeps the step's id, its state, its status text and the result it returned.
        Assert.Equal(new InitStepReport("next", InitStepState.Done, "next", "ok"), work.Reports[1]);
    }
}
