using CommunityToolkit.Mvvm.ComponentModel;
using WowLauncher.Localization;

namespace WowLauncher.ViewModels;

/// <summary>One row of the login statistics panel — title, and once
/// resolved the online badge plus a short status text.</summary>
public sealed partial class RealmStatusRow : ViewModelBase
{
    /// <summary>Set once the row's value has arrived. Until then
    /// the UI leaves the value unrendered — no placeholder text,
    /// no "—" glyph, just an empty cell — so the panel never
    /// shows interim "…" markers and we don't need to know
    /// locale-specific ellipsis characters.</summary>
    [ObservableProperty] private bool _isResolved;
    /// <summary>
    /// Meaningful only once IsResolved is true; the false default does not mean offline.
    /// </summary>
    [ObservableProperty] private bool _isOnline;

    /// <summary>The secondary value, set while resolving
    /// (the localized off-line or on-line text).</summary>
    [ObservableProperty]
    private string _detail = "";

    public RealmStatusRow(string name)
    {
        Name = name;
    }

    public string Name { get; }

    /// <summary>Fill the row in once the ping has answered.</summary>
    public void Resolve(bool online, int? players)
    {
        IsOnline = online;
        Detail = online
            ? Loc.T("Login_Shell_Realm_OnlineNoCount")
            : Loc.T("Login_Shell_Realm_Offline");
        // Set last, so anything reacting to IsResolved already sees the final IsOnline and Detail
        // rather than briefly showing the default badge and empty text.
        IsResolved = true;
    }
}
