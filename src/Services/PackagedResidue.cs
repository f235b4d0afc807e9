namespace WowLauncher.Services;

/// <summary>
/// Cleanup for the byte-exact files that an earlier package left in the game client:
/// ReShade.ini is replaced with a standard configuration, and the three logs are deleted.
/// </summary>
/// <remarks>
/// The verification compares the SHA-256 of the whole file. A file whose content differs
/// is the owner's and is left alone.
/// </remarks>
internal static class PackagedResidue
{
    /// <summary>What to do with the file when the hash tallies.</summary>
    internal enum Action
    {
        /// <summary>Delete the file.</summary>
        Delete,
        /// <summary>Replace the content with <see cref="CleanReShadeIni"/>.</summary>
        Replace,
    }

    /// <summary>
    /// RelativePath is relative to the client root. Sha256 is the hex digest of the whole file as
    /// installed.
    /// </summary>
    internal sealed record Entry(string RelativePath, string Sha256, Action Operation);

    /// <summary>
    /// The residue as it was shipped, with the SHA-256 of each file's content as
    /// installed.
    /// </summary>
    internal static readonly IReadOnlyList<Entry> Shipped =
    [
        new("ReShade.ini", "2bdf248ea8c8ebcec12862f2ef4c1763db391ee5193252f9d55bae78d8c56553",
            Action.Replace),
        new(@"Logs/cpu.log",
            "c5590c491d2a3bdd7946c2a847e955836ee0939df3ec29cc00cf3ae36849f117", Action.Delete),
        new(@"Logs/gx.log",
            "e33036d267ae89b67a9e5102dc00735d76355a5f177d167b4ff97f339bbdcfdc", Action.Delete),
        new(@"Logs/Sound.log",
            "500321b16ee58a21c47bce3df200913b02f7e9a82677467d414acea82eb98e32", Action.Delete),
    ];

    /// <summary>
    /// Extra entries registered by the self-test; only read or changed under
    /// <see cref="EntriesLock"/>.
    /// </summary>
    private static readonly List<Entry> TestEntries = [];

    private static readonly object EntriesLock = new();

    /// <summary>
    /// A consistent snapshot of the checked entries: the shipped files together with
    /// the entries from the tests, copied under the lock, so no caller iterates the
    /// test list while a test is appending to it at the same time.
    /// </summary>
    internal static IReadOnlyList<Entry> All
    {
        get
        {
            lock (EntriesLock)
            {
                // A new list is built under the lock, so a later TrustForTests call cannot change
                // a list that a caller is already enumerating.
                return [.. Shipped, .. TestEntries];
            }
        }
    }

    /// <summary>
    /// The standard ReShade.ini that replaces the shipped one.
    /// </summary>
    internal static readonly byte[] CleanReShadeIni = Convert.FromBase64String(
        "W0dFTkVSQUxdDQpFZmZlY3RTZWFyY2hQYXRocz0uXHJlc2hhZGUtc2hhZGVyc1xTaGFkZXJzXCoqDQpJbnRl" +
        "cm1lZGlhdGVDYWNoZVBhdGg9DQpOb0RlYnVnSW5mbz0xDQpOb0VmZmVjdENhY2hlPTANCk5vUmVsb2FkT25J" +
        "bml0PTANClBlcmZvcm1hbmNlTW9kZT0xDQpQcmVwcm9jZXNzb3JEZWZpbml0aW9ucz0NClByZXNldFBhdGg9" +
        "LlxncmFkZXNcbHV0c1wxLWVwaWMtd2FybS5pbmkNClByZXNldFNob3J0Y3V0S2V5cz0NClByZXNldFNob3J0" +
        "Y3V0UGF0aHM9DQpQcmVzZXRUcmFuc2l0aW9uRHVyYXRpb249MzAwDQpTY3JlZW5zaG90UGF0aD0uXFNjcmVl" +
        "bnNob3RzDQpTa2lwTG9hZGluZ0Rpc2FibGVkRWZmZWN0cz0wDQpTdGFydHVwUHJlc2V0UGF0aD0NClRleHR1" +
        "cmVTZWFyY2hQYXRocz0uXCwuXHJlc2hhZGUtc2hhZGVyc1xUZXh0dXJlc1wqKg0KVHV0b3JpYWxQcm9ncmVz" +
        "cz00DQoNCltJTlBVVF0NCkZvcmNlU2hvcnRjdXRNb2RpZmllcnM9MQ0KSW5wdXRQcm9jZXNzaW5nPTINCktl" +
        "eUVmZmVjdHM9MCwwLDAsMA0KS2V5RlBTPTAsMCwwLDANCktleUZyYW1ldGltZT0wLDAsMCwwDQpLZXlOZXh0" +
        "UHJlc2V0PTM0LDAsMCwwDQpLZXlPdmVybGF5PTM2LDAsMCwwDQpLZXlQcmV2aW91c1ByZXNldD0zMywwLDAs" +
        "MA0KS2V5UmVsb2FkPTAsMCwwLDANCktleVNjcmVlbnNob3Q9NDQsMCwwLDANCg0KW09WRVJMQVldDQpBdXRv" +
        "U2F2ZVByZXNldD0xDQpDbG9ja0Zvcm1hdD0wDQpEb2NraW5nPQ0KRlBTUG9zaXRpb249MQ0KTGFuZ3VhZ2U9" +
        "DQpTaG93Q2xvY2s9MA0KU2hvd0ZvcmNlTG9hZEVmZmVjdHNCdXR0b249MQ0KU2hvd0ZQUz0wDQpTaG93RnJh" +
        "bWVUaW1lPTANClNob3dNZXNzYWdlcz0wDQpTaG93UHJlc2V0TmFtZT0xDQpTaG93UHJlc2V0VHJhbnNpdGlv" +
        "bk1lc3NhZ2U9MA0KU2hvd1NjcmVlbnNob3RNZXNzYWdlPTANClR1dG9yaWFsUHJvZ3Jlc3M9NA0KVmFyaWFi" +
        "bGVMaXN0SGVpZ2h0PTIwMC4wMDAwMDANClZhcmlhYmxlTGlzdFVzZVRhYnM9MA0KV2luZG93PQ0KDQpbU0NS" +
        "RUVOU0hPVF0NCkNsZWFyQWxwaGE9MQ0KRmlsZUZvcm1hdD0xDQpGaWxlTmFtaW5nPSVBcHBOYW1lJSAlRGF0" +
        "ZSUgJVRpbWUlXyVUaW1lTVMlDQpKUEVHUXVhbGl0eT05MA0KUG9zdFNhdmVDb21tYW5kPQ0KUG9zdFNhdmVD" +
        "b21tYW5kQXJndW1lbnRzPSIlVGFyZ2V0UGF0aCUiDQpQb3N0U2F2ZUNvbW1hbmRIaWRlV2luZG93PTANClBv" +
        "c3RTYXZlQ29tbWFuZFdvcmtpbmdEaXJlY3Rvcnk9LlwNClNhdmVCZWZvcmVTaG90PTANClNhdmVPdmVybGF5" +
        "U2hvdD0wDQpTYXZlUGF0aD0uXA0KU2F2ZVByZXNldEZpbGU9MA0KU291bmRQYXRoPQ0KDQpbU1RZTEVdDQpB" +
        "bHBoYT0xLjAwMDAwMA0KQ2hpbGRSb3VuZGluZz0wLjAwMDAwMA0KQ29sRlBTVGV4dD0xLjAwMDAwMCwxLjAw" +
        "MDAwMCwwLjc4NDMxNCwxLjAwMDAwMA0KRWRpdG9yRm9udD0NCkVkaXRvckZvbnRTaXplPTAuMDAwMDAwDQpF" +
        "ZGl0b3JTdHlsZUluZGV4PTANCkZvbnQ9DQpGb250U2NhbGU9MS4wMDAwMDANCkZvbnRTaXplPTAuMDAwMDAw" +
        "DQpGUFNTY2FsZT0xLjAwMDAwMA0KRnJhbWVSb3VuZGluZz0wLjAwMDAwMA0KR3JhYlJvdW5kaW5nPTAuMDAw" +
        "MDAwDQpIZHJPdmVybGF5QnJpZ2h0bmVzcz0yMDMuMDAwMDAwDQpIZHJPdmVybGF5T3ZlcndyaXRlQ29sb3JT" +
        "cGFjZVRvPTANCkxhdGluRm9udD0NClBvcHVwUm91bmRpbmc9MC4wMDAwMDANClNjcm9sbGJhclJvdW5kaW5n" +
        "PTAuMDAwMDAwDQpTdHlsZUluZGV4PTINClRhYlJvdW5kaW5nPTUuMDAwMDAwDQpXaW5kb3dSb3VuZGluZz0w" +
        "LjAwMDAwMA0KDQo=");

    /// <summary>
    /// Makes an extra entry known to the cleanup verification - only for the
    /// self-test.
    /// </summary>
    internal static void TrustForTests(Entry entry)
    {
        // Takes the same lock as All, so an Add never overlaps the copy taken there.
        lock (EntriesLock)
            TestEntries.Add(entry);
    }

    /// <summary>
    /// The canonical root of <paramref name="clientDir"/>, or null if the location
    /// cannot be verified - the same rule the residue cleanup uses.
    /// </summary>
    internal static string? RealRootOrNull(string clientDir) =>
        PinnedClientFile.RealRoot(clientDir);

    /// <summary>
    /// Checks the residue: anything not byte-exact is left alone. The cleanup is
    /// postponed - returns false - whenever it cannot be checked (location not
    /// verifiable via handle, unsupported file) or a file cannot be changed now
    /// (in use by the game); the next start finishes the cleanup. Every path
    /// component is opened beneath the pinned root (<see cref="PinnedClientFile"/>);
    /// the verified open handle remains open until the end of the operation, so
    /// the check and the change act on the same file.
    /// </summary>
    internal static bool Remove(string clientDir, Serilog.ILogger log)
    {
        // Resolved once; every entry is opened beneath this root rather than beneath the caller's
        // clientDir string.
        var rootFull = PinnedClientFile.RealRoot(clientDir);
        if (rootFull == null)
        {
            log.Debug("Packaged residue cleanup postponed in {Dir}: no handle-based " +
                      "path proof on this platform or folder", clientDir);
            return false;
        }

        var complete = true;
        // All is a snapshot, so entries registered while the loop runs are not seen in this pass.
        foreach (var entry in All)
        {
            try
            {
                var outcome = PinnedClientFile.Open(rootFull, entry.RelativePath,
                    wantSink: false, out var file);
                switch (outcome)
                {
                    // A file that is already gone counts as done and does not postpone the
                    // cleanup.
                    case PinOutcome.Absent:
                        continue;
                    // Shared and behind-link files are treated as the owner's. They leave complete
                    // true, so they do not by themselves make the cleanup count as unfinished.
                    case PinOutcome.Shared:
                        log.Warning("Packaged residue {File} in {Dir} has more than " +
                                    "one hard link: left alone", entry.RelativePath,
                            clientDir);
                        continue;
                    case PinOutcome.BehindLink:
                        log.Warning("Packaged residue {File} in {Dir} is behind a " +
                                    "link or not a plain file: left alone",
                            entry.RelativePath, clientDir);
                        continue;
                    // No warning here, but the entry counts as postponed. The location could not
                    // be checked, so a later start tries again.
                    case PinOutcome.Unsupported:
                        complete = false;
                        continue;
                    case PinOutcome.Busy:
                        complete = false;
                        log.Warning("Owner residue {File} in {Dir} is held or not " +
                                    "writable; retried on the next start",
                            entry.RelativePath, clientDir);
                        continue;
                }

                // Every outcome that leaves no open file ends in continue above. The handle is
                // disposed only after the hash check and the change, so both act on the same open
                // file.
                using (file!)
                {
                    // The comparison ignores case, so an upper- or lower-case hex digest in an
                    // Entry matches either way.
                    if (!string.Equals(file.Sha256(), entry.Sha256,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        // Changed since it was shipped: the owner's, left alone.
                        continue;
                    }

                    // Every Replace entry gets CleanReShadeIni, including any test entry, whatever
                    // its path.
                    if (entry.Operation == Action.Delete)
                        file.Delete();
                    else
                        file.ReplaceContent(CleanReShadeIni);
                }

                // Reached only after a delete or replace; a hash mismatch skips this log line
                // through continue.
                log.Information("Removed the owner residue {File} from {Dir}",
                    entry.RelativePath, clientDir);
            }
            catch (Exception ex) when (ex is IOException or
                                       UnauthorizedAccessException)
            {
                // In use while the game runs: retried on the next start.
                complete = false;
                // Only I/O and access errors are caught. One failing entry does not stop the
                // others; any other exception leaves the loop and propagates.
                log.Warning("Owner residue {File} in {Dir} could not be changed " +
                            "yet ({Reason}); retried on the next start",
                    entry.RelativePath, clientDir, ex.GetType().Name);
            }
        }
        // False when at least one entry was postponed; absent, shared, linked or changed files
        // still count as complete.
        return complete;
    }

}
