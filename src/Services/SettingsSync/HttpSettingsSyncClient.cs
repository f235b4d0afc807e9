using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;

namespace WowLauncher.Services.SettingsSync
{
    /// Talks to the sync API. Every call carries the user's token and the
    /// launcher version; the base URL is re-read on each call, and loopback
    /// stays refused unless the environment explicitly allows it.
    public sealed class HttpSettingsSyncClient : ISettingsSyncClient
    {
        /// The launcher's version rides on every call.
        public const string LauncherVersionHeader = "X-Zaldano-Launcher-Version";

        // Response caps.
        internal const int SmallLimit = 64 << 10;
        /// <summary>
        /// Caps on response bodies read by ReadLimitedAsync: 64 KiB for small replies, 256 KiB for
        /// one document, 1 MiB for lists (1 &lt;&lt; 20 = 1,048,576 bytes).
        /// </summary>
        internal const int DocumentLimit = 256 << 10;
        internal const int ListLimit = 1 << 20;

        private readonly HttpClient _http;
        private readonly Func<string> _baseUrl;
        private readonly string _launcherVersion;
        private readonly Serilog.ILogger _log;

        /// A loopback sync address is only accepted when this is set to 1.
        public const string DevLoopbackVariable = "ZALDANO_DEV_SYNC_LOOPBACK";

        /// <summary>
        /// The base URL is a delegate rather than a string, so a changed setting takes effect on
        /// the next call and is checked again by IsAllowedSyncBase each time.
        /// </summary>
        public HttpSettingsSyncClient(HttpClient http, Func<string> baseUrl, string launcherVersion, Serilog.ILogger log)
        {
            _http = http;
            _baseUrl = baseUrl;
            _launcherVersion = launcherVersion;
            _log = log.ForContext<HttpSettingsSyncClient>();
        }

        public async System.Threading.Tasks.Task<SyncResult<SyncCapability>> GetCapabilitiesAsync(string token, System.Threading.CancellationToken ct)
        {
            // Any failure, including a refused base address, reports the call status together with
            // the off capability, so callers never sync on a failed check.
            var r = await SendAsync<SyncCapabilitiesDto>(HttpMethod.Get, "capabilities", token, null, SmallLimit, SettingsSyncJsonContext.Default.SyncCapabilitiesDto, ct).ConfigureAwait(false);
            if (!r.Ok) return SyncResult<SyncCapability>.Fail(r.Status, SyncCapability.Off);
            return SyncResult<SyncCapability>.Of(ParseCapability(r.Value));
        }

        /// An unknown mode, an apiVersion other than 1 or no enabled family
        /// degrades to off.
        internal static SyncCapability ParseCapability(SyncCapabilitiesDto? dto)
        {
            // Both a missing body and an unexpected apiVersion mean off, before the mode is looked
            // at at all.
            if (dto == null || dto.ApiVersion != 1) return SyncCapability.Off;
            var mode = dto.Mode switch { "on" => SyncMode.On, "upload-only" => SyncMode.UploadOnly, _ => SyncMode.Off };
            if (mode == SyncMode.Off) return SyncCapability.Off;
            // Ordinal keys, and a family listed twice keeps its last value.
            var map = new Dictionary<string, bool>(StringComparer.Ordinal);
            if (dto.Families != null)
                foreach (var (family, on) in dto.Families) map[family] = on;
            // A mode that is on or upload-only but enables no family at all is treated the same as
            // off.
            if (!System.Linq.Enumerable.Any(map.Values, on => on)) return SyncCapability.Off;
            return new SyncCapability(mode, map);
        }

        public async System.Threading.Tasks.Task<SyncResult<IReadOnlyList<SyncDocumentHeadDto>>> ListDocumentsAsync(string token, System.Threading.CancellationToken ct)
        {
            var r = await SendAsync<SyncDocumentListDto>(HttpMethod.Get, "documents", token, null, ListLimit, SettingsSyncJsonContext.Default.SyncDocumentListDto, ct).ConfigureAwait(false);
            // A success whose body deserialized to null counts as Unavailable, so callers never
            // see a successful result with no list.
            return r.Ok && r.Value != null ? SyncResult<IReadOnlyList<SyncDocumentHeadDto>>.Of(r.Value.Documents)
                                           : SyncResult<IReadOnlyList<SyncDocumentHeadDto>>.Fail(r.Ok ? SyncCallStatus.Unavailable : r.Status);
        }

        public async System.Threading.Tasks.Task<SyncResult<IReadOnlyList<SyncRevisionDto>>> ListRevisionsAsync(string token, SyncDocumentKey key, System.Threading.CancellationToken ct)
        {
            var r = await SendAsync<SyncRevisionListDto>(HttpMethod.Get, $"documents/{key.Key}/revisions", token, null, ListLimit, SettingsSyncJsonContext.Default.SyncRevisionListDto, ct).ConfigureAwait(false);
            return r.Ok && r.Value != null ? SyncResult<IReadOnlyList<SyncRevisionDto>>.Of(r.Value.Revisions)
                                           : SyncResult<IReadOnlyList<SyncRevisionDto>>.Fail(r.Ok ? SyncCallStatus.Unavailable : r.Status);
        }

        public async System.Threading.Tasks.Task<SyncResult<SyncRevisionDto>> GetActiveAsync(string token, SyncDocumentKey key, System.Threading.CancellationToken ct)
        {
            var r = await SendAsync<SyncRevisionDto>(HttpMethod.Get, $"documents/{key.Key}", token, null, DocumentLimit, SettingsSyncJsonContext.Default.SyncRevisionDto, ct).ConfigureAwait(false);
            // Same rule as for lists: a 2xx with a null body becomes Unavailable rather than a
            // successful null.
            return r.Ok && r.Value == null ? SyncResult<SyncRevisionDto>.Fail(SyncCallStatus.Unavailable) : r;
        }

        public async System.Threading.Tasks.Task<SyncResult<SyncDocumentHeadDto>> RestoreAsync(string token, SyncDocumentKey key, string fromRevision, string ifMatch, string clientUploadId, string deviceId, string deviceLabel, System.Threading.CancellationToken ct)
        {
            var body = System.Text.Json.JsonSerializer.Serialize(
                new SyncRestoreRequestDto { FromRevision = fromRevision, IfMatch = ifMatch, ClientUploadId = clientUploadId, DeviceId = deviceId, DeviceLabel = deviceLabel },
                SettingsSyncJsonContext.Default.SyncRestoreRequestDto);
            // conflictHead lets a 409 from restore carry the server's current head back in the
            // failed result.
            var r = await SendAsync<SyncDocumentHeadDto>(HttpMethod.Post, $"documents/{key.Key}/restore", token, body, SmallLimit, SettingsSyncJsonContext.Default.SyncDocumentHeadDto, ct, conflictHead: true).ConfigureAwait(false);
            return r.Ok && r.Value == null ? SyncResult<SyncDocumentHeadDto>.Fail(SyncCallStatus.Unavailable) : r;
        }

        /// Loopback is refused unless the env flag is set to 1.
        internal static bool LoopbackAllowedByEnvironment()
            => Environment.GetEnvironmentVariable(DevLoopbackVariable) == "1";

        /// Accepts only HTTPS at exactly zaldano.app, or loopback HTTP when
        /// it is explicitly allowed. Refusing an invalid base is what stops a
        /// changed settings file or build config from sending the token
        /// anywhere else.
        public static bool IsAllowedSyncBase(string url, bool? allowLoopback = null)
        {
            // A relative or unparseable URL is refused outright.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
            // Credentials, a query or a fragment in the base would survive the path append below
            // and reach the wire, so any of them is refused.
            if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
                return false;
            // Loopback is refused by default; the optional argument overrides the environment
            // flag, which lets callers test both cases without touching the process environment.
            if (uri.IsLoopback && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                return allowLoopback ?? LoopbackAllowedByEnvironment();
            // IdnHost compares the punycode form, so a look-alike Unicode host does not match; the
            // port must be the default, so zaldano.app:8443 is refused.
            return uri.Scheme == Uri.UriSchemeHttps
                && string.Equals(uri.IdnHost, "zaldano.app", StringComparison.OrdinalIgnoreCase)
                && uri.IsDefaultPort;
        }

        private async System.Threading.Tasks.Task<SyncResult<T>> SendAsync<T>(HttpMethod method, string path, string token, string? jsonBody, int limit, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type, System.Threading.CancellationToken ct, bool conflictHead = false) where T : class
        {
            var baseUrl = _baseUrl();
            if (!IsAllowedSyncBase(baseUrl))
            {
                // Refused here, so a stray url file cannot send the token
                // anywhere else.
                _log.Warning("Settings sync: the configured API address is not Zaldano; no request sent");
                return SyncResult<T>.Fail(SyncCallStatus.Unavailable);
            }

            try
            {
                using var req = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + "/" + path);
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                // TryAddWithoutValidation does not throw when the version string contains
                // characters the header parser rejects.
                req.Headers.TryAddWithoutValidation(LauncherVersionHeader, _launcherVersion);
                if (jsonBody != null) req.Content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");

                // Only the headers are awaited, so ReadLimitedAsync can refuse an oversized body
                // before it is buffered.
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                var status = (int)resp.StatusCode;
                if (resp.IsSuccessStatusCode)
                {
                    var json = await ReadLimitedAsync(resp, limit, ct).ConfigureAwait(false);
                    // A body over the limit fails as Unavailable and is never deserialized.
                    if (json == null) return SyncResult<T>.Fail(SyncCallStatus.Unavailable);
                    return SyncResult<T>.Of(System.Text.Json.JsonSerializer.Deserialize(json, type));
                }
                if (resp.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    if (!conflictHead) return SyncResult<T>.Fail(SyncCallStatus.Conflict);
                    // Restore returns the current head; carry it out so the
                    // caller can retry against it instead of refetching.
                    var cbody = await ReadLimitedAsync(resp, SmallLimit, ct).ConfigureAwait(false);
                    var head = cbody == null
                        ? null
                        : System.Text.Json.JsonSerializer.Deserialize(cbody, SettingsSyncJsonContext.Default.SyncConflictDto)?.Head;
                    // The head is a SyncDocumentHeadDto; the cast gives null for any other T, so
                    // only restore's conflict carries a value.
                    return SyncResult<T>.Fail(SyncCallStatus.Conflict, (object?)head as T);
                }
                // Maps to the statuses the caller acts on; anything unlisted, such as a 5xx,
                // counts as Unavailable.
                var kind = status switch
                {
                    401 => SyncCallStatus.SignedOut,
                    403 => SyncCallStatus.Disabled,
                    404 => SyncCallStatus.NotFound,
                    413 or 429 => SyncCallStatus.Limited,
                    _ => SyncCallStatus.Unavailable,
                };
                // Only the method and status code are logged; neither the path nor the token.
                _log.Information("Settings sync {Method} answered {Status}", method.Method, status);
                return SyncResult<T>.Fail(kind);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                or System.Text.Json.JsonException or System.IO.IOException or NotSupportedException)
            {
                _log.Warning("Settings sync {Method} failed: {Kind}", method.Method, ex.GetType().Name);
                // Transport, parse and I/O errors all fold into Unavailable. A cancellation the
                // caller did not ask for, such as an HttpClient timeout, lands here as well, while
                // the caller's own cancellation is rethrown just above.
                return SyncResult<T>.Fail(SyncCallStatus.Unavailable);
            }
        }

        /// Reads a body but stops at the limit; null when it is over, so no
        /// caller deserializes or buffers an unbounded response.
        internal static async System.Threading.Tasks.Task<string?> ReadLimitedAsync(HttpResponseMessage resp, int limit, System.Threading.CancellationToken ct)
        {
            // An announced Content-Length over the limit is refused before any read; a missing or
            // false length is still caught by the loop.
            if (resp.Content.Headers.ContentLength is { } announced && announced > limit) return null;
            await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // The buffer is limit+1 bytes at most, capped at 80 KiB, so one read can already show
            // the overrun.
            var buffer = new byte[Math.Min(limit + 1, 80 << 10)];
            using var collected = new System.IO.MemoryStream();
            int read;
            while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                // Checked before the write, so collected never grows past the limit; a body of
                // exactly limit bytes is accepted.
                if (collected.Length + read > limit) return null;
                collected.Write(buffer, 0, read);
            }
            // GetBuffer may be longer than the data, so only Length bytes are decoded.
            return System.Text.Encoding.UTF8.GetString(collected.GetBuffer(), 0, (int)collected.Length);
        }
    }

    // ---------------------------------------------------------------------
    // Modern account data: where the two files live and how they are written.
    // ---------------------------------------------------------------------

    /// Reads and replaces the two account-data files. Writing is the atomic,
    /// backed-up way; the files are produced directly and checked before
    /// anything replaces them.
    public sealed class ModernAccountDataFiles
    {
        /// <summary>
        /// MaxUncompressedSize caps what IsValidContainer will inflate: 1 &lt;&lt; 20 bytes, 1 MiB.
        /// </summary>
        public const int MaxFileSize = 128 << 10;
        public const int MaxUncompressedSize = 1 << 20;
        /// <summary>
        /// PruneBackups keeps this many newest backups per file.
        /// </summary>
        public const int KeepBackups = 10;

        /// Character GUID (two halves), eight further bytes, type,
        /// uncompressed size and the compressed length.
        private const int HeaderSize = 8 + 8 + 8 + 4 + 4 + 4;

        private readonly Func<DateTimeOffset> _now;

        public ModernAccountDataFiles(Func<DateTimeOffset>? now = null) => _now = now ?? (() => DateTimeOffset.UtcNow);

        /// The realm folders under AccountData/<account> whose name matches the
        /// key's realm folder, each physical directory listed once.
        public static IReadOnlyList<string> RealmDirectories(string proxyDataDir, string account, SyncDocumentKey key)
        {
            var accountsRoot = System.IO.Path.Combine(proxyDataDir, "AccountData");
            if (string.IsNullOrWhiteSpace(account) || !System.IO.Directory.Exists(accountsRoot))
                return Array.Empty<string>();
            var directories = new List<string>();
            // The seen set compares case-sensitively on Linux and case-insensitively elsewhere.
            var seen = new HashSet<string>(System.OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
            // Ordinal order so validation and action pick the same one.
            foreach (var accountDir in System.Linq.Enumerable.OrderBy(System.IO.Directory.EnumerateDirectories(accountsRoot), d => d, StringComparer.Ordinal))
            {
                // The account folder name is matched after trimming the account argument and
                // ignoring case.
                if (!string.Equals(System.IO.Path.GetFileName(accountDir), account.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var realmDir in System.Linq.Enumerable.OrderBy(System.IO.Directory.EnumerateDirectories(accountDir), d => d, StringComparer.Ordinal))
                {
                    // The realm folder name is trimmed before being compared with the key's realm
                    // folder, case ignored.
                    if (!string.Equals(System.IO.Path.GetFileName(realmDir).Trim(), key.RealmFolder, StringComparison.OrdinalIgnoreCase)) continue;
                    // A junction or symlink under AccountData can surface the
                    // same physical directory again under a second name; both
                    // names would then be pushed and applied.
                    if (seen.Add(PhysicalPath(realmDir))) directories.Add(realmDir);
                }
            }
            return directories;
        }

        /// The path with every ancestor link resolved, so one physical
        /// directory has one name however many junctions point at it. Fallback
        /// is plain path normalization, which never follows a link and so can
        /// only overstate the number of distinct realms, never merge two.
        internal static string PhysicalPath(string realmDir)
        {
            // A dangling AccountData\<account> or \<realm> link can make this
            // throw; keep the lexical name rather than feeding a dead link into
            // the reconcile loop.
            System.IO.DirectoryInfo Resolve(System.IO.DirectoryInfo d)
            {
                // Only a link is resolved, to its final target; a link to something other than a
                // directory keeps the lexical entry.
                try { return d.LinkTarget is { } ? d.ResolveLinkTarget(returnFinalTarget: true) as System.IO.DirectoryInfo ?? d : d; }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { return d; }
            }
            var realm = Resolve(new System.IO.DirectoryInfo(System.IO.Path.GetFullPath(realmDir)));
            var account = realm.Parent is { } accountDir ? Resolve(accountDir) : null;
            var data = account?.Parent is { } dataDir ? Resolve(dataDir) : null;
            // Account and realm keep their own names under the resolved data root; the trailing
            // separator is dropped so two spellings of one path compare equal in the seen set.
            return System.IO.Path.TrimEndingDirectorySeparator(data is null || account is null
                ? realm.FullName
                : System.IO.Path.Combine(data.FullName, account.Name, realm.Name));
        }

        /// Raw CUF files go to their own validator; everything else is a
        /// container, decompressed within the cap and required to have exactly
        /// the size its header declares.
        public static bool IsValid(SyncDocumentKey key, ReadOnlySpan<byte> bytes)
            => key.Format == DescriptorFormat.RawCuf
                ? RawCufValidator.Validate(bytes, key.Descriptor.MaxBytes)
                : IsValidContainer(bytes, key);

        /// The 36-byte header container every container-format surface uses.
        public static bool IsValidContainer(ReadOnlySpan<byte> bytes, SyncDocumentKey key)
        {
            // HeaderSize is 36 bytes: 8+8+8+4+4+4. Too short to hold a header, or over the
            // descriptor's MaxBytes, fails before anything is parsed.
            if (bytes.Length < HeaderSize || bytes.Length > key.Descriptor.MaxBytes) return false;
            var guidLow = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bytes);
            var guidHigh = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bytes[8..]);
            var type = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes[24..]);
            var uncompressed = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes[28..]);
            // Read as signed so a negative length can be refused below.
            var compressed = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes[32..]);
            if (type != key.Type || uncompressed > MaxUncompressedSize || compressed < 0) return false;
            // The declared compressed length must cover exactly the rest of the file, with no
            // trailing bytes.
            if (compressed != bytes.Length - HeaderSize) return false;
            if (key.IsCharacter)
            {
                // The GUID is checked only for character-scoped documents.
                if (guidLow != key.GuidLow || guidHigh != key.GuidHigh) return false;
            }
            try
            {
                using var compressedStream = new System.IO.MemoryStream(bytes[HeaderSize..].ToArray(), writable: false);
                using var inflater = new System.IO.Compression.ZLibStream(compressedStream, System.IO.Compression.CompressionMode.Decompress);
                var buffer = new byte[8 * 1024];
                long total = 0;
                int read;
                while ((read = inflater.Read(buffer)) != 0)
                {
                    total += read;
                    // Either cap alone can be exceeded first; the file must
                    // have exactly the size the container declares.
                    if (total > MaxUncompressedSize || total > uncompressed) return false;
                }
                // Also requires that the inflater consumed the whole compressed payload.
                return total == uncompressed && compressedStream.Position == compressedStream.Length;
            }
            catch (System.IO.InvalidDataException)
            {
                return false;
            }
        }

        public static string Sha256(ReadOnlySpan<byte> bytes)
            => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));

        /// Writes the file through a same-directory temp and replace-renames it,
        /// backing the old file up first.
        public void Replace(string realmDir, SyncDocumentKey key, byte[] payload)
        {
            // Validated before anything on disk is touched, so an invalid payload leaves both the
            // file and the backups as they were.
            if (!IsValid(key, payload)) throw new System.IO.InvalidDataException("not a valid settings file");
            var file = System.IO.Path.Combine(realmDir, key.FileName);
            // The current file is backed up before the write, so UndoLast can return to it.
            if (System.IO.File.Exists(file)) Backup(realmDir, file);
            WriteAtomic(file, payload);
        }

        /// Whether the proxy has a deferred write of this file waiting; such a
        /// write would land on top of anything replaced now.
        public static bool HasProxySaveWaiting(string realmDir, SyncDocumentKey key)
        {
            var file = System.IO.Path.Combine(realmDir, key.FileName);
            return System.IO.File.Exists(file + ".deferred") || System.IO.File.Exists(file + ".deferred.tmp");
        }

        /// Newest retained backup of `key`, or null when there is none.
        /// Ordinal last by the time-sortable suffix every kept file gets.
        public static string? NewestBackup(string realmDir, SyncDocumentKey key)
        {
            var dir = System.IO.Path.Combine(realmDir, "sync-backups");
            if (!System.IO.Directory.Exists(dir)) return null;
            return System.IO.Directory.GetFiles(dir, key.FileName + ".*.bak")
                .OrderByDescending(p => p, StringComparer.Ordinal).FirstOrDefault();
        }

        /// Puts back the newest backup. The outgoing file is backed up first,
        /// so an undo is itself undoable. Returns false when there is no usable
        /// backup, in which case the file on disk is left untouched.
        public bool UndoLast(string realmDir, SyncDocumentKey key)
        {
            var dir = System.IO.Path.Combine(realmDir, "sync-backups");
            var journal = System.IO.Path.Combine(dir, key.FileName + ".undo-journal");
            var previousCopy = System.IO.Path.Combine(dir, key.FileName + ".undo-previous.tmp");
            string? pick = null;

            if (System.IO.File.Exists(journal))
            {
                // Only the file name is kept from the journal, so the picked backup always lies
                // inside sync-backups.
                var chosen = System.IO.Path.GetFileName(System.IO.File.ReadAllText(journal).Trim());
                pick = System.IO.Path.Combine(dir, chosen);
                // A fully completed undo normally removes the journal too.
                // If the named backup is still there, finish that exact swap.
                // If it is gone, clear the stale journal and stop without
                // restoring a different one.
                if (!System.IO.File.Exists(pick))
                {
                    System.IO.File.Delete(journal);
                    if (System.IO.File.Exists(previousCopy)) System.IO.File.Delete(previousCopy);
                    // Returns true: the journaled undo counts as already done, and no other backup
                    // is restored.
                    return true;
                }
            }
            pick ??= NewestBackup(realmDir, key);
            if (pick is null) return false;

            var bytes = System.IO.File.ReadAllBytes(pick);
            // An invalid backup fails the undo before the journal is written, so the file is left
            // as it was.
            if (!IsValid(key, bytes)) return false;
            var file = System.IO.Path.Combine(realmDir, key.FileName);
            // The journal names the backup being restored, so a retry
            // finishes this same swap.
            WriteAtomic(journal, System.Text.Encoding.UTF8.GetBytes(System.IO.Path.GetFileName(pick)));
            // The copy is skipped when a previous copy already exists, so a retried undo keeps the
            // copy of the file as it was before the first attempt.
            if (System.IO.File.Exists(file) && !System.IO.File.Exists(previousCopy))
                System.IO.File.Copy(file, previousCopy);
            BeforeUndoSwapForTests?.Invoke(realmDir);
            WriteAtomic(file, bytes);
            if (System.IO.File.Exists(previousCopy))
                System.IO.File.Move(previousCopy, NextBackupPath(dir, System.IO.Path.GetFileName(file) + "."), overwrite: false);
            // The restored backup is removed before the journal, so a crash in between leaves a
            // journal naming a missing file, which the next call clears.
            System.IO.File.Delete(pick);
            System.IO.File.Delete(journal);
            PruneBackups(dir, System.IO.Path.GetFileName(file) + ".");
            return true;
        }

        private void Backup(string realmDir, string file)
        {
            var dir = System.IO.Path.Combine(realmDir, "sync-backups");
            System.IO.Directory.CreateDirectory(dir);
            var stem = System.IO.Path.GetFileName(file) + ".";
            // NextBackupPath never returns an existing path, so File.Copy does not need overwrite.
            System.IO.File.Copy(file, NextBackupPath(dir, stem));
            PruneBackups(dir, stem);
        }

        /// Time-sortable suffix (unix milliseconds), bumped when two backups
        /// fall in the same millisecond. `.bak` alone does not sort.
        private string NextBackupPath(string dir, string stem)
        {
            System.IO.Directory.CreateDirectory(dir);
            // For example, stamp 1700000000000 taken twice gives ".1700000000000.bak" and then
            // ".1700000000001.bak".
            var stamp = _now().ToUnixTimeMilliseconds();
            var path = System.IO.Path.Combine(dir, stem + stamp + ".bak");
            while (System.IO.File.Exists(path)) path = System.IO.Path.Combine(dir, stem + ++stamp + ".bak");
            return path;
        }

        private static void PruneBackups(string dir, string stem)
        {
            if (!System.IO.Directory.Exists(dir)) return;
            // Ordinal sort ends on the newest; keep KeepBackups of them.
            foreach (var old in System.IO.Directory.GetFiles(dir, stem + "*.bak")
                         .OrderByDescending(p => p, StringComparer.Ordinal).Skip(KeepBackups))
                System.IO.File.Delete(old);
        }

        private static void WriteAtomic(string file, byte[] bytes)
        {
            // A stable temp name next to the target, so a retry reuses it.
            var temp = file + ".launcher.tmp";
            try
            {
                // FileMode.Create truncates a temp left over from an earlier failed attempt.
                using (var stream = new System.IO.FileStream(temp, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    stream.Write(bytes);
                    // Flushed to disk before the replace, so the rename never exposes a partly
                    // written file.
                    stream.Flush(flushToDisk: true);
                }
                AtomicFile.Replace(temp, file);
            }
            finally
            {
                // Whatever is left of the temp is removed.
                if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp);
            }
        }

        // Lets a test act between the journal write and the swap.
        internal static Action<string>? BeforeUndoSwapForTests;
    }

    /// A local change waiting for the cloud, stored per account.
    public sealed class PendingSyncStore
    {
        private readonly string _path;
        private readonly Serilog.ILogger _log;
        private readonly IReadOnlyList<SyncDescriptor> _descriptors;
        private readonly System.Threading.Lock _gate = new();

        /// `descriptors` decides which stored actions are recognized by Read().
        /// It defaults to SyncDescriptors.All.
        public PendingSyncStore(string path, Serilog.ILogger log, IReadOnlyList<SyncDescriptor>? descriptors = null)
        {
            _path = path;
            _log = log.ForContext<PendingSyncStore>();
            // A stored action whose key does not parse against these descriptors is dropped by
            // Read().
            _descriptors = descriptors ?? SyncDescriptors.All;
        }

        public IReadOnlyList<PendingSyncAction> All()
        {
            // Only the in-process gate is taken; the cross-process lock is not needed to read.
            lock (_gate) return Read().Actions;
        }

        public void Put(PendingSyncAction action)
        {
            // Gate, then the cross-process lock, then read and write, so a read
            // and the write that follows it can no longer interleave with
            // another process doing its own read-and-write.
            lock (_gate)
            using (AcrossProcesses())
            {
                var file = Read();
                // At most one action per document and account: a new capture replaces the old one.
                file.Actions.RemoveAll(a => Same(a, action));
                file.Actions.Add(action);
                Write(file);
            }
        }

        /// Removes exactly the action that was uploaded, and only if the entry
        /// on disk still has the kind, queuedAt and revision it was captured
        /// with — a newer capture of the same document must survive the upload
        /// that reported this one.
        public void Done(PendingSyncAction action)
        {
            lock (_gate)
            using (AcrossProcesses())
            {
                var file = Read();
                var removed = file.Actions.RemoveAll(a =>
                    Same(a, action) && a.Kind == action.Kind && a.QueuedAt == action.QueuedAt && a.Revision == action.Revision);
                // Nothing is rewritten when no entry matched, for example because a newer capture
                // replaced this one.
                if (removed > 0) Write(file);
            }
        }

        /// Whether an action for this document is still pending for the account.
        public bool Has(string account, string key)
        {
            lock (_gate)
                return Read().Actions.Any(a => a.Key == key && string.Equals(a.Account, account, StringComparison.OrdinalIgnoreCase));
        }

        private static bool Same(PendingSyncAction a, PendingSyncAction b)
            => a.Key == b.Key && string.Equals(a.Account, b.Account, StringComparison.OrdinalIgnoreCase);

        private PendingSyncFile Read()
        {
            // A damaged file is dropped rather than kept: every action still in
            // it would otherwise be re-applied, and re-uploaded, on every run.
            try
            {
                if (!System.IO.File.Exists(_path)) return new PendingSyncFile();
                var parsed = System.Text.Json.JsonSerializer.Deserialize(
                    System.IO.File.ReadAllText(_path), SettingsSyncJsonContext.Default.PendingSyncFile);
                // An unknown file version is treated as empty rather than parsed.
                if (parsed == null || parsed.Version != 1)
                    return new PendingSyncFile();
                // One bad record dropped rather than the whole file: every
                // action still in it should survive a single malformed entry.
                parsed.Actions.RemoveAll(a => SyncDocumentKey.Parse(a.Key, _descriptors) == null
                    || string.IsNullOrWhiteSpace(a.Account));
                return parsed;
            }
            catch (Exception ex) when (ex is System.IO.IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
            {
                _log.Warning("Pending settings sync actions could not be read: {Kind}", ex.GetType().Name);
                return new PendingSyncFile();
            }
        }

        private void Write(PendingSyncFile file)
        {
            var dir = System.IO.Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            // A unique temp name, so two writers never share one temp file.
            var temp = $"{_path}.{Guid.NewGuid():N}.tmp";
            try
            {
                System.IO.File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(file, SettingsSyncJsonContext.Default.PendingSyncFile));
                AtomicFile.Replace(temp, _path);
            }
            finally
            {
                if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp);
            }
        }

        // Put()/Done() are read-modify-write, and two processes doing it over
        // the same file at once lose whichever wrote first. Bounded so a stuck
        // peer cannot wedge the UI; on timeout the write proceeds unguarded.
        private System.IDisposable? AcrossProcesses()
        {
            var lockPath = _path + ".lock";
            var dir = System.IO.Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            var waited = Stopwatch.StartNew();
            while (true)
            {
                // FileShare.None is the lock itself: a second process gets an IOException until
                // the first disposes the stream.
                try { return new System.IO.FileStream(lockPath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None); }
                catch (System.IO.IOException) when (waited.Elapsed < CrossProcessWait)
                {
                    // Retried every 15 ms until CrossProcessWait has passed.
                    System.Threading.Thread.Sleep(15);
                }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
                {
                    // The file is always read fresh inside the gate, so writing
                    // without the cross-process lock is still consistent here.
                    _log.Warning("Pending settings sync actions: no cross-process lock ({Kind}); writing without it", ex.GetType().Name);
                    // Null is accepted by using, so the callers run unchanged without the lock.
                    return null;
                }
            }
        }

        /// Internal so tests that genuinely need a second thread to hold the
        /// lock can shorten the wait instead of burning the full five seconds.
        internal static TimeSpan CrossProcessWait = TimeSpan.FromSeconds(5);
    }

    /// Enough to recognize a running proxy. The process name is all we read —
    /// no window title, no command line.
    internal static class ProxyProcesses
    {
        // Process-name prefixes of the supported proxies.
        private static readonly string[] Prefixes = ["JimsProxy", "HermesProxy"];

        public static bool AnyRunning()
        {
            System.Diagnostics.Process[] all;
            try { all = System.Diagnostics.Process.GetProcesses(); }
            catch (Exception)
            {
                // If the process list cannot be read, assume a proxy is
                // running. This is the safe default: wait and try again later.
                return true;
            }
            try
            {
                foreach (var p in all)
                {
                    try
                    {
                        // Just look at the process name. No window title, no command line.
                        var name = p.ProcessName;
                        // The prefixes match case-insensitively, so a name such as "hermesproxy64"
                        // counts as running.
                        if (Prefixes.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                            return true;
                    }
                    // Some Windows processes cannot be read.
                    catch (Exception) { continue; }
                }
                return false;
            }
            finally
            {
                // Every Process object is disposed, including after an early return.
                foreach (var p in all) p.Dispose();
            }
        }
    }
}
