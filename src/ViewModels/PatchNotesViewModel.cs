using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WowLauncher.Localization;
using WowLauncher.Models;
using WowLauncher.Services;

namespace WowLauncher.ViewModels;

/// <summary>The patch notes page: the news list, or a status line while it loads.</summary>
public sealed partial class PatchNotesViewModel : ViewModelBase
{
    private readonly Action<string> _openUrl;
    private readonly INewsService _news;

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isBusy;

    public PatchNotesViewModel(Action<string> openUrl, INewsService news)
    {
        _openUrl = openUrl;
        _news = news;
    }

    public string Header => Loc.T("Notes_Header");

    public ObservableCollection<NewsItem> Items { get; } = new();

    /// <summary>Reads the news feed, with the status line showing while it loads.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        IsBusy = true;
        Status = Loc.T("Notes_Loading");
        var items = await _news.GetNewsAsync(ct: ct);
        Items.Clear();
        foreach (var item in items) Items.Add(item);
        IsBusy = false;
    }

    [RelayCommand]
    private void Open(NewsItem item) => _openUrl(item.Url);
}
