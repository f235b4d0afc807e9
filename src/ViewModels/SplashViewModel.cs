using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;

namespace WowLauncher.ViewModels;

/// <summary>The splash: the start step now running, and the version.</summary>
public sealed partial class SplashViewModel : ViewModelBase
{
    /// <summary>The running step's status text, or the launcher update banner.</summary>
    [ObservableProperty] private string _statusText = "";

    /// <summary>True once the start turned into a launcher update.</summary>
    [ObservableProperty] private bool _isUpdating;

    public SplashViewModel(string versionText)
    {
        VersionText = versionText;
    }

    public string VersionText { get; }

    /// <summary>Runs the start work; its failures become the outcome instead of escaping.</summary>
    public async Task<StartupOutcome> RunAsync(IStartupWork work, CancellationToken ct)
    {
        var updating = false;
        void OnUpdate(object? sender, EventArgs e)
        {
            updating = true;
            IsUpdating = true;
        }

        work.LauncherUpdateStarted += OnUpdate;
        try
        {
            await work.RunAsync(ct).ConfigureAwait(true);
            return updating ? StartupOutcome.LauncherUpdate : StartupOutcome.Completed;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return StartupOutcome.Cancelled;
        }
        catch (OperationCanceledException ex)
        {
            Log.Warning(ex, "Start work ran out of time");
            return StartupOutcome.TimedOut;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Start work failed");
            return StartupOutcome.Failed;
        }
        finally
        {
            work.LauncherUpdateStarted -= OnUpdate;
        }
    }
}
