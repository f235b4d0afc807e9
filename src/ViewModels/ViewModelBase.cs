/*
 * Registers every view model with Loc on construction, so a language change re-raises all property
 * notifications and calls an overridable hook.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WowLauncher.Localization;

namespace WowLauncher.ViewModels;

public abstract class ViewModelBase : ObservableObject, IDisposable,
    Loc.IFollower
{
    private bool _following;

    protected ViewModelBase()
    {
        Loc.AddFollower(this);
        _following = true;
    }

    protected virtual void OnLauncherLanguageChanged() { }

    void Loc.IFollower.OnLanguageChanged()
    {
        // An empty property name signals that every property changed, so all bound localized text
        // refreshes.
        OnPropertyChanged(string.Empty);
        OnLauncherLanguageChanged();
    }

    internal bool FollowsLanguage => _following;

    public void Dispose()
    {
        // Repeat calls do nothing once unregistered.
        if (!_following) return;
        _following = false;
        Loc.RemoveFollower(this);
        GC.SuppressFinalize(this);
    }
}
