using Serilog;

namespace WowLauncher.Services.Platform;

/// <summary>
/// Extra variables handed to the proxy process. The proxy reads the <c>ST_SYNC_*</c>
/// overrides at startup.
/// </summary>
public static class ProxyLaunchEnvironment
{
    public delegate Task<IReadOnlyDictionary<string, string>?> Provider(CancellationToken ct);

    public const string SyncPrefix = "ST_SYNC_";
    public const string DisableFileLockingVariable = "DOTNET_SYSTEM_IO_DISABLEFILELOCKING";

    // One defensive seam for every provider exception: cancellation still propagates, anything else
    // degrades to provider-less start (null) with a warning.
    public static async Task<IReadOnlyDictionary<string, string>?> ResolveAsync(
        Provider? provider, ILogger logger, CancellationToken ct)
    {
        if (provider is null)
        {
            return null;
        }

        try
        {
            return await provider(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this launch's token propagates. An OperationCanceledException
            // from any other token falls through to the warning and null.
            throw;
        }
        catch (Exception ex) // best-effort resolution must never block the launch
        {
            logger.Warning(ex, "Proxy start variables could not be prepared; starting without them");
            return null;
        }
    }

    // ST_SYNC_* (and the file-locking disable) are layer-managed, never inherited: a provider
    // null or an absent key must leave no stale entry behind.
    public static void Apply(
        IDictionary<string, string> environment,
        IReadOnlyDictionary<string, string>? values)
    {
        // Snapshot the matching keys with ToList first, because removing from the dictionary while
        // enumerating its live Keys view would throw. Matching ignores case, so "st_sync_x" is
        // cleared too.
        foreach (var key in environment.Keys
            .Where(k => k.StartsWith(SyncPrefix, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(k, DisableFileLockingVariable, StringComparison.OrdinalIgnoreCase))
            .ToList())
        {
            environment.Remove(key);
        }

        if (values is null)
        {
            return;
        }

        foreach (var (key, value) in values)
        {
            if (value is null)
            {
                environment.Remove(key);
            }
            else
            {
                // The indexer overwrites an existing entry instead of throwing on a duplicate key
                // as Add would.
                environment[key] = value;
            }
        }
    }
}
