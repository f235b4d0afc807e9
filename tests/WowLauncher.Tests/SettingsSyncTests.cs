/*
 * Exercises the settings-sync panel and its conflict and history dialogs against the sync document
 * endpoints of a local BackendStandIn, signed in through a real LauncherAuthService. Upload does
 * what the realm proxy does after a session: a PUT of one bindings document as some device. Active
 * reads the account's current copy back. Both send the signed-in token, so SignedInRow must run
 * first. Row refreshes the panel and expects exactly one realm row, which each test then inspects
 * or drives.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using WowLauncher.Models;
using WowLauncher.Services;
using WowLauncher.Services.Platform;
using WowLauncher.Services.SettingsSync;
using WowLauncher.ViewModels;
using Xunit;

namespace WowLauncher.Tests;

// Signed in against the backend stand-in, with the sync service as the program joins it; texts checked in English.
[Collection("Loc")]
public sealed class SettingsSyncTests : IDisposable
{
    private const string Key = "v1/classic-era-42597/bindings/account/elwynn/-/2";
    private readonly BackendStandIn _backend = new();
    private readonly AppPaths _paths = AppPaths.UnderRoot(Directory.CreateTempSubdirectory("wl-sync-").FullName);
    private readonly ConfigService _config;
    private readonly LauncherAuthService _auth;
    private readonly SettingsSyncService _sync;
    private readonly SettingsSyncViewModel _panel;

    public SettingsSyncTests()
    {
        // Set before CreateSettingsSync builds the sync client; the variable is process-wide, and
        // Dispose does not clear it.
        Environment.SetEnvironmentVariable(HttpSettingsSyncClient.DevLoopbackVariable, "1");
        _config = new ConfigService(_paths);
        _config.Save(new LauncherConfig { AccountApiBaseUrl = _backend.Url });
        _auth = new LauncherAuthService(new TokenStore(_paths), new HttpClient(), () => _backend.Url);
        _sync = App.CreateSettingsSync(_paths, _config, _auth);
        _panel = new SettingsSyncViewModel(_sync, _config);
    }

    public void Dispose()
    {
        _backend.Dispose();
        Directory.Delete(Path.GetDirectoryName(_paths.ConfigDir)!, recursive: true);
    }

    /// <summary>A bindings file as the realm proxy keeps it: the 36-byte header, then the zlib data.</summary>
    private static byte[] Bindings(string text)
    {
        var raw = Encoding.UTF8.GetBytes(text);
        using var packed = new MemoryStream();
        // The ZLibStream must be disposed before packed.Length is read, so that its final block is
        // written; leaveOpen keeps the MemoryStream usable afterwards.
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw);
        var file = new byte[36 + packed.Length];
        // Bytes 0 to 23 stay zero, offset 24 gets 2, offset 28 gets the text length and offset 32
        // the compressed length; for example, "bind A" puts 6 at offset 28.
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(24), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(28), (uint)raw.Length);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(32), (int)packed.Length);
        packed.ToArray().CopyTo(file, 36);
        return file;
    }

    /// <summary>What the realm proxy sends after a game session.</summary>
    private async Task Upload(byte[] file, string? ifMatch, string deviceId = "other-pc")
    {
        using var http = new HttpClient();
        // A null ifMatch names no expected revision. deviceId defaults to a device other than this
        // computer, and passing _sync.DeviceId makes the upload count as this computer's.
        using var request = new HttpRequestMessage(HttpMethod.Put, $"{_backend.Url}sync/documents/{Key}")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { payloadB64 = Convert.ToBase64String(file), ifMatch, deviceId, deviceLabel = "Laptop" })),
        };
        request.Headers.Authorization = new("Bearer", _auth.CurrentToken);
        (await http.SendAsync(request)).Dispose();
    }

    /// <summary>The account's active version on the stand-in.</summary>
    private async Task<byte[]> Active()
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_backend.Url}sync/documents/{Key}");
        request.Headers.Authorization = new("Bearer", _auth.CurrentToken);
        using var response = await http.SendAsync(request);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // The body's payloadB64 is decoded back into raw bytes, so tests can compare it with the
        // arrays that Bindings builds.
        return Convert.FromBase64String(doc.RootElement.GetProperty("payloadB64").GetString()!);
    }

    private async Task<SyncRealmRowViewModel> SignedInRow()
    {
        await _auth.RegisterAsync(new RegisterRequest("Alice", "a@x.org", "pw", false));
        return await Row();
    }

    private async Task<SyncRealmRowViewModel> Row()
    {
        await _panel.RefreshCommand.ExecuteAsync(null);
        return Assert.Single(_panel.Realms);
    }

    [AvaloniaFact]
    public async Task Panel_ListsTheRealmWithItsState_KeepsTheSwitch_AndSaysWhenSignedOut()
    {
        var empty = await SignedInRow();
        // A fresh account with nothing uploaded still gets a row, but one with no history.
        Assert.Equal(("Realm Elwynn", "Nothing saved yet", false), (empty.Title, empty.Status, empty.HasHistory));
        await Upload(Bindings("bind A"), null);
        var row = await Row();
        // An upload from another device counts as saved and gives history, yet leaves nothing to
        // choose between.
        Assert.Equal(("Saved", true, false), (row.Status, row.HasHistory, row.CanChoose));

        _panel.BindingsEnabled = false;
        // A second view model over the same ConfigService reads the switch back, which shows the
        // switch was saved.
        Assert.False(new SettingsSyncViewModel(_sync, _config).BindingsEnabled);

        _panel.BindingsEnabled = true;
        // After sign-out, a refresh clears the rows and shows the sign-in line instead.
        _auth.Logout();
        await _panel.RefreshCommand.ExecuteAsync(null);
        Assert.Equal("Sign in to sync your settings.", _panel.StateLine);
        Assert.Empty(_panel.Realms);
    }

    [AvaloniaFact]
    public async Task Conflict_KeepThisCopy_MakesItTheAccountVersion()
    {
        await SignedInRow();
        var here = Bindings("this computer");
        await Upload(Bindings("account"), null);
        // This computer also uploads without naming the revision it replaces, and the panel then
        // reports this as a conflict.
        await Upload(here, null, _sync.DeviceId);
        var row = await Row();
        Assert.Equal(("Conflict", true), (row.Status, row.CanChoose));
        SyncConflictViewModel? dialog = null;
        _panel.ConflictRequested += d => dialog = d;

        await row.ChooseCommand.ExecuteAsync(null);
        Assert.Equal("Keep this computer's version", dialog!.KeepLabel);
        // Keeping the candidate makes this computer's bytes the account's active copy, and the row
        // goes back to plain Saved.
        await dialog.KeepCandidateCommand.ExecuteAsync(null);

        Assert.Equal("Kept this version.", dialog.Result);
        Assert.Equal(here, await Active());
        Assert.Equal("Saved", (await Row()).Status);
    }

    [AvaloniaFact]
    public async Task Conflict_UseAccount_SettlesIt_AndTheNextLaunchWritesTheAccountVersion()
    {
        await SignedInRow();
        var account = Bindings("account");
        var here = Bindings("this computer");
        var realm = Directory.CreateDirectory(Path.Combine(_paths.ShareDir, "proxy", "AccountData", "Alice", "Elwynn")).FullName;
        // This computer's copy sits in the proxy's AccountData folder for the signed-in account
        // and realm, which the launch step below overwrites.
        File.WriteAllBytes(Path.Combine(realm, "data-2.bin"), here);
        await Upload(account, null);
        await Upload(here, null, _sync.DeviceId);
        SyncConflictViewModel? dialog = null;
        _panel.ConflictRequested += d => dialog = d;
        await (await Row()).ChooseCommand.ExecuteAsync(null);

        await dialog!.UseAccountCommand.ExecuteAsync(null);
        Assert.Equal("Account version applied.", dialog.Result);
        // After the account version is chosen, the row reads Waiting to upload. The launch step
        // then writes the account bytes into the proxy file, and the account copy stays the same.
        Assert.Equal("Waiting to upload", (await Row()).Status);

        await _sync.PrepareProxyLaunchAsync(Path.Combine(_paths.ShareDir, "proxy"), CancellationToken.None);
        Assert.Equal(account, File.ReadAllBytes(Path.Combine(realm, "data-2.bin")));
        Assert.Equal(account, await Active());
    }

    [AvaloniaFact]
    public async Task History_ListsRevisions_RestoreBringsAnOlderOneBack_UndoQueues()
    {
        await SignedInRow();
        var first = Bindings("first");
        await Upload(first, null);
        // Passing r1 as ifMatch builds on the first revision, so history lists r2 and then r1,
        // newest first.
        await Upload(Bindings("second"), "r1");
        SyncHistoryViewModel? dialog = null;
        _panel.HistoryRequested += d => dialog = d;
        (await Row()).HistoryCommand.Execute(null);
        await dialog!.LoadCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "r2", "r1" }, dialog.Revisions.Select(r => r.Revision));

        dialog.Revisions[1].RestoreCommand.Execute(null);
        // Restoring takes two steps: a pick on the revision row, then a confirm. The restore
        // becomes a new revision r3 that holds the first bytes.
        await dialog.ConfirmRestoreCommand.ExecuteAsync(null);
        Assert.Equal("Restored.", dialog.Status);
        Assert.Equal(first, await Active());
        Assert.Equal(new[] { "r3", "r2", "r1" }, dialog.Revisions.Select(r => r.Revision));

        // Undo is executed without awaiting and leaves an UndoLocal entry queued; the test reads
        // that entry straight from the pending file through a fresh PendingSyncStore.
        dialog.UndoCommand.Execute(null);
        Assert.Equal("Restore undone.", dialog.Status);
        var queued = new PendingSyncStore(Path.Combine(_paths.StateDir, "settings-sync-pending.json"), Serilog.Log.Logger).All();
        Assert.Equal(PendingSyncKind.UndoLocal, Assert.Single(queued).Kind);
    }
}
