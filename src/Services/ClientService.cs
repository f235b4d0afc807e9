using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Serilog;
using WowLauncher.Services.Platform;

namespace WowLauncher.Services;

/// <summary>
/// The game client in its folder: Wow.exe, realmlist.wtf (<c>set realmlist host[:port]</c>) and
/// WTF/Config.wtf (<c>SET locale "enUS"</c>). Windows starts Wow.exe itself; elsewhere it runs
/// through the wine binary the Linux runtime setting names.
/// </summary>
public sealed partial class ClientService : IClientService
{
    private readonly Func<string?> _wineBinary;
    private readonly Func<string> _winePrefix;
    private Process? _game;

    /// <param name="wineBinary">The wine to run the client with off Windows; null when there is none.</param>
    /// <param name="winePrefix">The WINEPREFIX it runs in.</param>
    public ClientService(Func<string?> wineBinary, Func<string> winePrefix)
    {
        _wineBinary = wineBinary;
        _winePrefix = winePrefix;
    }

    [GeneratedRegex(@"^(?:(?:[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?)(?:\.[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*|\[[0-9A-Fa-f:.]+\])(?::[0-9]{1,5})?$")]
    private static partial Regex RealmlistAddress();

    /// <summary>A host name, IPv4 address or bracketed IPv6 address, with an optional port.</summary>
    public static bool IsValidRealmlistAddress(string address) => RealmlistAddress().IsMatch(address);

    public string? FindWowExe(string? configuredPath = null) =>
        File.Exists(configuredPath) ? Path.GetFullPath(configuredPath) : null;

    public string? FindWowExeForBuild(int gameBuild, IReadOnlyDictionary<int, string> installs) =>
        installs.TryGetValue(gameBuild, out var dir) ? ClientVersion.FindExe(dir) : null;

    /// <summary>The known installs whose folder still holds Wow.exe.</summary>
    public IReadOnlyDictionary<int, string> DetectInstalls(IReadOnlyDictionary<int, string> known) =>
        known.Where(i => ClientVersion.FindExe(i.Value) is not null).ToDictionary(i => i.Key, i => i.Value);

    /// <summary>The last number of Wow.exe's file version ("1.12.1.5875" gives 5875).</summary>
    public int? DetectBuild(string wowDirectory) => ClientVersion.DetectBuild(wowDirectory);

    /// <summary>Whether the client this launcher started is still running.</summary>
    public bool IsGameRunning() => _game is { HasExited: false };

    public void SetRealmlist(string wowDirectory, string realmlistAddress) =>
        File.WriteAllText(Path.Combine(wowDirectory, "realmlist.wtf"), $"set realmlist {realmlistAddress}\n");

    public void ConfigureClient(string wowDirectory, string locale, string realmlistAddress)
    {
        SetRealmlist(wowDirectory, realmlistAddress);
        var config = Path.Combine(wowDirectory, "WTF", "Config.wtf");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        if (!File.Exists(config)) File.WriteAllBytes(config, []);
        WtfFile.RemoveLines(config, line => line.TrimStart().StartsWith("SET locale ", StringComparison.OrdinalIgnoreCase), $"SET locale \"{locale}\"");
    }

    public Task<GameLaunchResult> LaunchAsync(string wowExePath)
    {
        var start = new ProcessStartInfo { WorkingDirectory = Path.GetDirectoryName(wowExePath)!, UseShellExecute = false };
        if (OperatingSystem.IsWindows())
        {
            start.FileName = wowExePath;
        }
        else if (_wineBinary() is { } wine)
        {
            start.FileName = wine;
            start.ArgumentList.Add(wowExePath);
            start.Environment["WINEPREFIX"] = _winePrefix();
        }
        else
        {
            return Task.FromResult(GameLaunchResult.Failed(WineHints.Linux.Missing));
        }
        try
        {
            _game = Process.Start(start);
            Log.Information("Started {Exe} with {Runner}", wowExePath, start.FileName);
            return Task.FromResult(GameLaunchResult.Started);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Log.Error(ex, "Could not start {Exe}", wowExePath);
            return Task.FromResult(GameLaunchResult.Failed(ex.Message));
        }
    }
}
