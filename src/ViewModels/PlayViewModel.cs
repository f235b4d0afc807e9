using System.Collections.ObjectModel;
using System.Net.Http;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using WowLauncher.Localization;
using WowLauncher.Models;
using WowLauncher.Services;
using WowLauncher.Services.Platform;
using WowLauncher.Services.Preflight;
using WowLauncher.Startup;

namespace WowLauncher.ViewModels;

/// <summary>
/// The Play page: expansion choice with its artwork, server status, client language, realmlist,
/// launcher update status, install hint and the latest news.
/// </summary>
public sealed partial class PlayViewModel : ViewModelBase
{
    /// <summary>How many news entries the side column shows.</summary>
    private const int NewsShown = 3;

    private static readonly Lazy<Bitmap> Blank = new(() => new Bitmap(AssetLoader.Open(new Uri("avares://WowLauncher/Assets/expansion-blank.png"))));

    private readonly Action<string> _openUrl;
    private readonly LauncherConfig _config;
    private readonly IConfigService _configService;
    private readonly IManifestService _manifests;
    private readonly INewsService _news;
    private readonly ILanguagePackService _languages;
    private readonly IClientService _client;
    private readonly HttpClient _http;
    private readonly UpdateService _update;
    private readonly IReadOnlyList<PreflightFinding> _findings;
    private readonly Dictionary<string, Bitmap> _images = new();
    private ServerStatus _serverStatus = ServerStatus.Unknown;
    private bool _listingLanguages;

    [ObservableProperty] private Bitmap? _heroImage;
    [ObservableProperty] private Bitmap? _expansionLogoImage;
    [ObservableProperty] private Expansion? _selectedExpansion;
    [ObservableProperty] private bool _isServerOnline;
    [ObservableProperty] private bool _isServerOffline;
    [ObservableProperty] private bool _isServerStatusUnknown = true;
    [ObservableProperty] private string _serverStatusText = "";
    [ObservableProperty] private string? _selectedClientLanguage;
    [ObservableProperty] private string _realmlistDisplayValue = "";

    [NotifyPropertyChangedFor(nameof(HasLauncherUpdateStatus))]
    [ObservableProperty] private string _launcherUpdateStatus = "";

    [NotifyPropertyChangedFor(nameof(HasInstallEnvironmentHint))]
    [ObservableProperty] private string _installEnvironmentHint = "";

    public PlayViewModel(Action<string> openUrl, LauncherConfig config, IConfigService configService, IManifestService manifests,
        INewsService news, ILanguagePackService languages, IClientService client, HttpClient http,
        UpdateService update, IInstallEnvironmentGate installGate, string launcherDir)
    {
        _openUrl = openUrl;
        _config = config;
        _configService = configService;
        _manifests = manifests;
        _news = news;
        _languages = languages;
        _client = client;
        _http = http;
        _update = update;
        // The launcher's own folder is where an update would be swapped in.
        _findings = installGate.EvaluateSelfUpdateSwap(launcherDir, launcherDir);
        if (update.Notice is not null) ShowUpdateCheck();
        OnLauncherLanguageChanged();
    }

    /// <summary>Raised by Repair; the footer runs it, with its progress.</summary>
    public event Action? RepairRequested;

    public ObservableCollection<Expansion> Expansions { get; } = new();
    public ObservableCollection<string> AvailableClientLanguages { get; } = new();
    public ObservableCollection<NewsItem> LatestNews { get; } = new();

    public bool HasLauncherUpdateStatus => LauncherUpdateStatus.Length > 0;
    public bool HasInstallEnvironmentHint => InstallEnvironmentHint.Length > 0;

    /// <summary>The main manifest of the last load; null until it arrived or when it was refused.</summary>
    public ServerManifest? Manifest { get; private set; }

    /// <summary>The realm from the manifest, else from LauncherConfig.RealmlistAddress; null when neither parses.</summary>
    public RealmAddress? Realm { get; private set; }

    /// <summary>The selected expansion's client folder, when one is recorded in LauncherConfig.ClientInstalls.</summary>
    public string? InstallDir => SelectedExpansion is { } e && _config.ClientInstalls.TryGetValue(e.Build, out var dir) ? dir : null;

    /// <summary>Reads the manifest, lists its expansions, then probes the realm and reads the news.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        Manifest = await _manifests.FetchAsync(ct);
        Realm = RealmAddress.Parse(Manifest?.Realm.Realmlist is { Length: > 0 } listed ? listed : _config.RealmlistAddress);
        RealmlistDisplayValue = Realm?.Value ?? "";
        Expansions.Clear();
        foreach (var expansion in Manifest?.Expansions ?? []) Expansions.Add(expansion);
        SelectedExpansion = Expansions.FirstOrDefault(e => e.ShortName == _config.SelectedExpansion) ?? Expansions.FirstOrDefault();
        await Task.WhenAll(ProbeRealmAsync(ct), LoadNewsAsync(ct));
    }

    private async Task ProbeRealmAsync(CancellationToken ct)
    {
        if (Realm is null) return;
        var probe = await RealmPing.ProbeAsync(_config.SelectedRealmId, Manifest?.Realm.Name ?? "", Realm, TimeSpan.FromSeconds(3), ct);
        ShowServerStatus(probe.Online ? ServerStatus.Online : ServerStatus.Offline);
    }

    private void ShowServerStatus(ServerStatus status)
    {
        _serverStatus = status;
        IsServerOnline = status == ServerStatus.Online;
        IsServerOffline = status == ServerStatus.Offline;
        IsServerStatusUnknown = status is ServerStatus.Unknown or ServerStatus.Error;
        ServerStatusText = Loc.T(status == ServerStatus.Online ? "Play_Server_Online"
            : status == ServerStatus.Offline ? "Play_Server_Offline" : "Play_Server_Unknown");
    }

    protected override void OnLauncherLanguageChanged()
    {
        ShowServerStatus(_serverStatus);
        InstallEnvironmentHint = string.Join("\n", _findings.Select(f => Loc.F(f.MessageKey, f.Args.ToArray())));
        if (HasLauncherUpdateStatus) ShowUpdateCheck();
    }

    private async Task LoadNewsAsync(CancellationToken ct)
    {
        var items = await _news.GetNewsAsync(ct: ct);
        LatestNews.Clear();
        foreach (var item in items.Take(NewsShown)) LatestNews.Add(item);
    }

    /// <summary>The choice is remembered in LauncherConfig.SelectedExpansion and shows its artwork and languages.</summary>
    partial void OnSelectedExpansionChanged(Expansion? value)
    {
        if (value is null) return;
        if (value.ShortName != _config.SelectedExpansion)
        {
            _config.SelectedExpansion = value.ShortName;
            _configService.Save(_config);
        }
        ListClientLanguages();
        _ = ShowImagesAsync(value);
    }

    private async Task ShowImagesAsync(Expansion expansion)
    {
        var hero = await ImageAsync(expansion.HeroImage);
        var logo = await ImageAsync(expansion.LogoImage);
        if (SelectedExpansion != expansion) return;
        HeroImage = hero;
        ExpansionLogoImage = logo;
    }

    /// <summary>The image at the URL, fetched once; the blank placeholder when none is given or it cannot be read.</summary>
    private async Task<Bitmap> ImageAsync(string url)
    {
        if (url.Length == 0) return Blank.Value;
        if (_images.TryGetValue(url, out var known)) return known;
        try
        {
            using var stream = new MemoryStream(await _http.GetByteArrayAsync(url));
            return _images[url] = new Bitmap(stream);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not load the image {Url}", url);
            return Blank.Value;
        }
    }

    /// <summary>The locales installed in the selected client, and the one it is started with.</summary>
    public void ListClientLanguages()
    {
        _listingLanguages = true;
        AvailableClientLanguages.Clear();
        if (InstallDir is { } dir)
        {
            foreach (var locale in _languages.Installed(dir)) AvailableClientLanguages.Add(locale);
        }
        // The game locale when this client has it, else the one the client loads.
        SelectedClientLanguage = AvailableClientLanguages.Contains(_config.Locale) ? _config.Locale
            : InstallDir is { } active && _languages.Active(active) is { Length: > 0 } loaded ? loaded : null;
        _listingLanguages = false;
    }

    /// <summary>A choice writes the locale and the realmlist into the client, and is the game locale from now on.</summary>
    partial void OnSelectedClientLanguageChanged(string? value)
    {
        if (_listingLanguages || value is null || InstallDir is not { } dir) return;
        try
        {
            _client.ConfigureClient(dir, value, Realm?.Value ?? _config.RealmlistAddress);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Could not write the client language into {Dir}", dir);
        }
        _config.Locale = value;
        _configService.Save(_config);
    }

    [RelayCommand]
    private void Verify() => RepairRequested?.Invoke();

    /// <summary>Checks the manifest's launcher version against this one and says what it found.</summary>
    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        using var check = new ShellSelfUpdate(_manifests, CancellationToken.None);
        await check.ApplyAsync(_update, text => LauncherUpdateStatus = text, CancellationToken.None, Log.Logger);
        ShowUpdateCheck();
    }

    private void ShowUpdateCheck() =>
        LauncherUpdateStatus = _update.Notice is { } notice ? Loc.F("Play_LauncherUpdateAvailable", notice.Version, notice.DownloadPage)
            : Loc.T(_update.Reached ? "Play_LauncherUpToDate" : "Play_LauncherUpdateUnreachable");

    /// <summary>Opens a news entry's page.</summary>
    public void Open(NewsItem item) => _openUrl(item.Url);
}
