using System.Text;
using System.Text.RegularExpressions;
using WowLauncher.Core.Services;

namespace WowLauncher.Services;

/// <summary>
/// The client languages: a locale is installed when the client's Data folder holds a folder of its
/// name (enUS, deDE, ...). Packs arrive with the client files (install, update, Repair), so this
/// service downloads none.
/// </summary>
public sealed partial class LanguagePackService : ILanguagePackService
{
    [GeneratedRegex("^[a-z]{2}[A-Z]{2}$")]
    private static partial Regex LocaleName();

    [GeneratedRegex("^\\s*SET\\s+locale\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase)]
    private static partial Regex LocaleLine();

    public IReadOnlyList<string> Installed(string clientDir)
    {
        var data = Path.Combine(clientDir, "Data");
        return Directory.Exists(data)
            ? Directory.EnumerateDirectories(data).Select(Path.GetFileName).OfType<string>().Where(name => LocaleName().IsMatch(name)).Order(StringComparer.Ordinal).ToList()
            : Array.Empty<string>();
    }

    /// <summary>The locale WTF/Config.wtf names when it is installed, else the first installed one.</summary>
    public string Active(string clientDir)
    {
        var installed = Installed(clientDir);
        var config = Path.Combine(clientDir, "WTF", "Config.wtf");
        var set = File.Exists(config)
            ? Encoding.Latin1.GetString(File.ReadAllBytes(config)).Split('\n').Select(l => LocaleLine().Match(l)).LastOrDefault(m => m.Success)?.Groups[1].Value
            : null;
        return set is not null && installed.Contains(set) ? set : installed.FirstOrDefault() ?? "";
    }

    public LanguagePackState State(string clientDir, string locale, ManifestLanguagePack pack) =>
        throw new NotSupportedException("Language packs come with the client files.");

    public Task<VanillaLocaleResult> UpdateAsync(string clientDir, string locale, ManifestLanguagePack pack,
        bool gameRunning = false, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default) =>
        throw new NotSupportedException("Language packs come with the client files.");

    public Task<VanillaLocaleResult> EnsureAsync(string clientDir, string locale, ManifestLanguagePack pack,
        bool gameRunning = false, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default) =>
        throw new NotSupportedException("Language packs come with the client files.");
}
