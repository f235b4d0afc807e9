using Serilog;
using WowLauncher.ViewModels;

namespace WowLauncher.Startup;

/// <summary>
/// Runs the start steps one after another, off the UI thread, telling <c>status</c> each step's
/// text as it begins. A failed or overrun step is reported and logged, and the start goes on.
/// </summary>
public sealed class StartupWork : IStartupWork
{
    private readonly IReadOnlyList<InitStep> _steps;
    private readonly Action<string> _status;
    private readonly List<InitStepReport> _reports = new();

    private readonly InitFacts? _facts;

    /// <param name="facts">Where the update step tells that a launcher update started.</param>
    public StartupWork(IReadOnlyList<InitStep> steps, Action<string> status, InitFacts? facts = null)
    {
        _steps = steps;
        _status = status;
        _facts = facts;
    }

    /// <summary>Raised, and the remaining steps skipped, once a step has started a launcher update.</summary>
    public event EventHandler? LauncherUpdateStarted;

    /// <summary>One report per step that ran, in order.</summary>
    public IReadOnlyList<InitStepReport> Reports => _reports;

    public async Task RunAsync(CancellationToken ct)
    {
        foreach (var step in _steps)
        {
            ct.ThrowIfCancellationRequested();
            _status(step.StatusText);
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (step.Budget is { } limit) budget.CancelAfter(limit);
            try
            {
                var detail = step.RunWithContext is { } withContext
                    ? await Task.Run(() => withContext(new InitStepContext(budget.Token, ct, _status)), ct).ConfigureAwait(true)
                    : await Task.Run(() => step.Run(budget.Token), ct).ConfigureAwait(true);
                _reports.Add(new InitStepReport(step.Key, InitStepState.Done, step.StatusText, detail));
                if (_facts?.UpdateSwapStarted == true)
                {
                    LauncherUpdateStarted?.Invoke(this, EventArgs.Empty);
                    return;
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                Log.Warning("Start step {Key} ran past its budget of {Budget}", step.Key, step.Budget);
                _reports.Add(new InitStepReport(step.Key, InitStepState.Failed, step.StatusText, "timed out"));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Error(ex, "Start step {Key} failed", step.Key);
                _reports.Add(new InitStepReport(step.Key, InitStepState.Failed, step.StatusText, ex.Message));
            }
        }
    }
}
