using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WowLauncher.Models;

namespace WowLauncher.ViewModels;

/// <summary>
/// The main window's footer: a status line and the primary action for <see cref="State"/>, or the
/// progress while work runs.
/// </summary>
public sealed partial class FooterViewModel : ViewModelBase
{
    [ObservableProperty] private LauncherState _state = LauncherState.Initializing;
    [ObservableProperty] private bool _isWorking;
    [ObservableProperty] private string _headline = "";
    [ObservableProperty] private string _detail = "";
    [ObservableProperty] private bool _canRunPrimary;
    [ObservableProperty] private string _primaryLabel = "";
    [ObservableProperty] private string _primaryGlyph = "";
    [ObservableProperty] private string _progressMeta = "";

    /// <summary>0 to 100.</summary>
    [NotifyPropertyChangedFor(nameof(ProgressPercent))]
    [ObservableProperty] private double _progress;

    public string ProgressPercent => $"{Progress:F0}%";

    [RelayCommand]
    private void Primary()
    {
    }
}
