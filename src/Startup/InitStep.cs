namespace WowLauncher.Startup;

/// <summary>
/// One start-up initialisation step. The budget is optional; a step that does not set it
/// carries null.
/// </summary>
public sealed class InitStep
{
    /// <summary>A step driven by a single cancellation token.</summary>
    public InitStep(string key, string statusText, bool gatesLogin,
        Func<CancellationToken, Task<string>> run, TimeSpan? budget = null)
    {
        // Only key and run are checked; statusText and budget are stored as given.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(run);
        Key = key;
        StatusText = statusText;
        GatesLogin = gatesLogin;
        Run = run;
        Budget = budget;
    }

    /// <summary>
    /// A step that runs with an <see cref="InitStepContext"/>. When driven through <see cref="Run"/>,
    /// both tokens are the same one and reported progress is discarded.
    /// </summary>
    public static InitStep WithContext(string key, string statusText, bool gatesLogin,
        Func<InitStepContext, Task<string>> run, TimeSpan? budget = null)
    {
        // Checked here because the wrapping lambda below is never null, so the constructor's own
        // check would not catch a null run until the step executed.
        ArgumentNullException.ThrowIfNull(run);
        return new InitStep(key, statusText, gatesLogin,
            ct => run(new InitStepContext(ct, ct, _ => { })),
            budget, run);
    }

    /// <summary>
    /// Chains to the public constructor so key and run are validated before RunWithContext is
    /// assigned.
    /// </summary>
    private InitStep(string key, string statusText, bool gatesLogin,
        Func<CancellationToken, Task<string>> run, TimeSpan? budget,
        Func<InitStepContext, Task<string>> withContext)
        : this(key, statusText, gatesLogin, run, budget)
    {
        // Keeps the original delegate so a caller can supply separate budgeted and unbudgeted
        // tokens and a real progress sink, which Run cannot.
        RunWithContext = withContext;
    }

    /// <summary>Set only for steps created through <see cref="WithContext"/>; null otherwise.</summary>
    public Func<InitStepContext, Task<string>>? RunWithContext { get; }

    /// <summary>The step's optional time budget; null when none was given.</summary>
    public TimeSpan? Budget { get; }
    public string Key { get; }
    public string StatusText { get; }
    public bool GatesLogin { get; }
    public Func<CancellationToken, Task<string>> Run { get; }
}

/// <summary>One step's outcome: its key, state, status text and detail.</summary>
public sealed record InitStepReport(string Key, InitStepState State, string StatusText, string Detail);

/// <summary>
/// The two tokens a step runs under, and the sink its progress text flows through.
/// </summary>
public sealed record InitStepContext(
    CancellationToken Budgeted, CancellationToken Unbudgeted, Action<string> Report);

/// <summary>One realm's state as the facts producer reports it. Null fields mean unknown.</summary>
public sealed record RealmProbe(string Id, string Name, string Address, bool Online, int? PlayerCount);
