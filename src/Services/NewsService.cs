using System.Net.Http;
using System.Text.Json;
using Serilog;
using WowLauncher.Models;

namespace WowLauncher.Services;

/// <summary>
/// The news feed (news.json beside the main manifest), kept in the news cache file: a fetch
/// writes it, and when the feed cannot be reached the cached items are shown.
/// </summary>
public sealed class NewsService : INewsService
{
    /// <summary>How long a cached feed is shown without asking again, unless forced.</summary>
    public static TimeSpan CacheLife { get; } = TimeSpan.FromMinutes(10);

    private readonly HttpClient _http;
    private readonly Func<string> _manifestUrl;
    private readonly string _cachePath;

    public NewsService(HttpClient http, Func<string> manifestUrl, string cachePath)
    {
        _http = http;
        _manifestUrl = manifestUrl;
        _cachePath = cachePath;
    }

    public async Task<IReadOnlyList<NewsItem>> GetNewsAsync(bool force = false, CancellationToken ct = default)
    {
        if (!force && File.Exists(_cachePath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(_cachePath) < CacheLife)
            return ReadCache();
        try
        {
            var body = await _http.GetByteArrayAsync(new Uri(new Uri(_manifestUrl()), "news.json"), ct).ConfigureAwait(false);
            var feed = JsonSerializer.Deserialize<NewsFeed>(body) ?? new NewsFeed();
            // Both pages fetch at start: the cache is swapped in whole, so a reader never sees half of it.
            var scratch = Path.Combine(Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!).FullName, Path.GetRandomFileName());
            await File.WriteAllBytesAsync(scratch, body, ct).ConfigureAwait(false);
            AtomicFile.Replace(scratch, _cachePath);
            return feed.Items;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or IOException or UnauthorizedAccessException
            or UriFormatException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            Log.Warning(ex, "Could not fetch the news; showing the cached items");
            return ReadCache();
        }
    }

    /// <summary>A missing or unreadable cache gives no items.</summary>
    private IReadOnlyList<NewsItem> ReadCache()
    {
        try
        {
            return File.Exists(_cachePath) ? JsonSerializer.Deserialize<NewsFeed>(File.ReadAllBytes(_cachePath))?.Items ?? new() : new List<NewsItem>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new List<NewsItem>();
        }
    }
}
