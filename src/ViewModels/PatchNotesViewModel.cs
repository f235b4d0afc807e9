using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WowLauncher.Localization;
using WowLauncher.Models;

namespace WowLauncher.ViewModels;

/// <summary>The patch notes page: the news list, or a status line while it loads.</summary>
public sealed partial class PatchNotesViewModel : ViewModelBase
{
    private readonly Action<string> _openUrl;

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isBusy;

    public PatchNotesViewModel(Action<string> openUrl)
    {
        _openUrl = openUrl;
    }

    public string Header => Loc.T("Notes_Header");

    public ObservableCollection<NewsItem> Items { get; } = new();

    [RelayCommand]
    private void Open(NewsItem item) => _openUrl(item.Url);
}
