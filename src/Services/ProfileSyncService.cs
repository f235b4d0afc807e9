using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Serilog;
using WowLauncher.Models;

namespace WowLauncher.Services;

/// <summary>
/// The launcher profile (the user's own realms, their deletions, the selected realm) kept with the
/// account: GET {AccountApiBaseUrl}/profile, merged with this config (ProfileMerge.Union), and PUT
/// back on the version it was read at. A 409 answers the stored copy, which is merged in and sent
/// again. The merged profile goes into the config with the version the backend gave it.
/// </summary>
public sealed class ProfileSyncService : IProfileSyncService
{
    private const int Attempts = 3;

    private sealed record Stored(long Version, LauncherProfile? Profile);

    private readonly LauncherConfig _config;
    private readonly IConfigService _configService;
    private readonly ILauncherAuthService _auth;
    private readonly HttpClient _http;
    private readonly Func<string> _apiBase;

    public ProfileSyncService(LauncherConfig config, IConfigService configService, ILauncherAuthService auth,
        HttpClient http, Func<string> apiBase)
    {
        _config = config;
        _configService = configService;
        _auth = auth;
        _http = http;
        _apiBase = apiBase;
    }

    public async Task<ProfileSyncOutcome> SyncAsync(CancellationToken ct = default)
    {
        if (!_config.ProfileSyncEnabled) return ProfileSyncOutcome.Skipped;
        await _auth.RefreshAsync(ct);
        if (_auth.CurrentToken is not { } token) return ProfileSyncOutcome.SignedOut;
        try
        {
            var (status, stored) = await CallAsync(HttpMethod.Get, null, token, ct);
            for (var attempt = 0; attempt < Attempts && status is HttpStatusCode.OK or HttpStatusCode.Conflict; attempt++)
            {
                var merged = ProfileMerge.Union(stored!.Profile, LauncherProfile.FromConfig(_config));
                if (stored.Profile is { } server && ProfileMerge.SameContent(merged, server))
                    return Apply(merged, stored.Version) ? ProfileSyncOutcome.Synced : ProfileSyncOutcome.UpToDate;
                (status, stored) = await CallAsync(HttpMethod.Put, new LauncherProfilePutRequest { BaseVersion = stored.Version, Profile = merged }, token, ct);
                if (status == HttpStatusCode.OK)
                {
                    Apply(merged, stored!.Version);
                    return ProfileSyncOutcome.Synced;
                }
            }
            return status == HttpStatusCode.Unauthorized ? ProfileSyncOutcome.SignedOut : ProfileSyncOutcome.Unavailable;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException
                                       || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            Log.Warning("Profile sync failed: {Error}", ex.Message);
            return ProfileSyncOutcome.Unavailable;
        }
    }

    /// <summary>Sent with its length, not chunked; the answer of a 200 or 409 is the stored copy.</summary>
    private async Task<(HttpStatusCode, Stored?)> CallAsync(HttpMethod method, object? body, string token, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, _apiBase().TrimEnd('/') + "/profile");
        request.Headers.Authorization = new("Bearer", token);
        if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request, ct);
        return response.StatusCode is HttpStatusCode.OK or HttpStatusCode.Conflict
            ? (response.StatusCode, await response.Content.ReadFromJsonAsync<Stored>(JsonSerializerOptions.Web, ct))
            : (response.StatusCode, null);
    }

    /// <summary>
    /// The config's own realms become the merged ones (presets stay, as does what a realm keeps
    /// beyond the profile); true when that changed the config.
    /// </summary>
    private bool Apply(LauncherProfile merged, long version)
    {
        var changed = !ProfileMerge.SameContent(LauncherProfile.FromConfig(_config), merged);
        if (changed)
        {
            var old = _config.Realms;
            _config.Realms = old.Where(r => r.IsPreset).Concat(merged.Realms.Select(r => new RealmEntry
            {
                Id = r.Id, Name = r.Name, RealmlistAddress = r.RealmlistAddress, ClientKey = r.ClientKey,
                ClientKeys = r.ClientKeys, ManifestUrl = r.ManifestUrl, AddedAt = r.AddedAt, UpdatedAt = r.UpdatedAt,
                ExtensionData = old.FirstOrDefault(o => !o.IsPreset && string.Equals(o.Id, r.Id, StringComparison.OrdinalIgnoreCase))?.ExtensionData,
            })).ToList();
            _config.DeletedRealms = merged.DeletedRealms;
            _config.SelectedRealmId = merged.SelectedRealmId;
        }
        _config.ProfileVersion = version;
        _configService.Save(_config);
        return changed;
    }
}
