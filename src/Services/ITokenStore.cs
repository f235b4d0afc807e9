namespace WowLauncher.Services;

/// <summary>
/// Durable token storage.
/// </summary>
public interface ITokenStore
{
    LauncherSession? Load();
    void Save(LauncherSession session);

    /// <summary>Removes the stored credential.</summary>
    void Clear();

    /// <summary>
    /// Reports whether the stored credential was removed. Defaults to <see cref="Clear"/>.
    /// </summary>
    bool TryClear()
    {
        // The default reports success whenever Clear does not throw; an exception still
        // propagates.
        Clear();
        return true;
    }

    /// <summary>
    /// Saves and reports whether the session was stored. Defaults to <see cref="Save"/>.
    /// </summary>
    bool TrySave(LauncherSession session)
    {
        // Like TryClear, a throwing Save still propagates rather than returning false.
        Save(session);
        return true;
    }
}
