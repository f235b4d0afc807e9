using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Serilog;
using WowLauncher.Models;

namespace WowLauncher.Services;

/// <summary>
/// Reads the main manifest from LauncherConfig.ManifestUrl (read at each fetch) and the client file
/// manifests it points at. The backend serves no signature, so nothing is verified beyond the
/// file manifest's pinned SHA-256; any failure is logged and comes back as null.
/// </summary>
public sealed class ManifestService : IManifestService
{
    private readonly HttpClient _http;
    private readonly Func<string> _manifestUrl;

    public ManifestService(HttpClient http, Func<string> manifestUrl)
    {
        _http = http;
        _manifestUrl = manifestUrl;
    }

    public Task<ServerManifest?> FetchAsync(CancellationToken ct = default) => GetAsync<ServerManifest>(_manifestUrl(), null, ct);

    /// <summary>The launcher's version and download page travel in the main manifest.</summary>
    public Task<ServerManifest?> FetchLauncherManifestAsync(CancellationToken ct = default) => FetchAsync(ct);

    public Task<ClientFileManifest?> FetchFileManifestAsync(string url, CancellationToken ct = default) =>
        GetAsync<ClientFileManifest>(url, null, ct);

    /// <summary>Refused (null) unless the body's SHA-256 is the pinned one; a blank pin fetches nothing.</summary>
    public Task<ClientFileManifest?> FetchFileManifestAsync(string url, string expectedSha256, CancellationToken ct = default) =>
        string.IsNullOrWhiteSpace(expectedSha256) ? Task.FromResult<ClientFileManifest?>(null) : GetAsync<ClientFileManifest>(url, expectedSha256, ct);

    private async Task<T?> GetAsync<T>(string url, string? sha256, CancellationToken ct) where T : class
    {
        try
        {
            var body = await _http.GetByteArrayAsync(url, ct).ConfigureAwait(false);
            if (sha256 is not null && !Convert.ToHexString(SHA256.HashData(body)).Equals(sha256, StringComparison.OrdinalIgnoreCase))
            {
                Log.Warning("Manifest {Url} does not match its pinned SHA-256", url);
                return null;
            }
            return JsonSerializer.Deserialize<T>(body, JsonSerializerOptions.Web);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException
            or UriFormatException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            Log.Warning(ex, "Could not read the manifest {Url}", url);
            return null;
        }
    }
}
