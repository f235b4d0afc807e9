using System;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace WowLauncher.Services.Platform;

/// <summary>Shared library-root naming constants.</summary>
public static class LibraryNames
{
    /// <summary>The per-slot payload directory name.</summary>
    public const string LauncherDir = "Launcher";

    /// <summary>The root-level completion marker (distinct from the client's `.zaldano-owned` stamp).</summary>
    public const string MarkerFile = ".zaldano-library.json";

    /// <summary>In-progress setup directory under the root.</summary>
    public const string SetupDir = ".zaldano-setup";

    /// <summary>Ownership marker stamped into a managed client directory.</summary>
    public const string OwnedMarker = ".zaldano-owned";

    /// <summary>The self-update AppImage's required name.</summary>
    public const string AppImageName = "zaldano-launcher.AppImage";

    /// <summary>Name of the payload checksum list.</summary>
    public const string PayloadList = "PAYLOAD.sha256";

    /// <summary>
    /// Relative folder name of one downloadable package, decided by the build number alone:
    /// 5875 is Classic (1.12.1), 42597 is Modern (1.14.2); any other build gets a generic folder.
    /// </summary>
    public static string PackageDir(int build) => build switch
    {
        5875 => "Classic-1.12.1",
        42597 => "Modern-1.14.2",
        _ => $"Client-{build}",
    };

    /// <summary>True for the legacy client folder spelling (`WoW-Client-<digits>`).</summary>
    public static bool IsLegacyClientDirName(string name) =>
        name.StartsWith("WoW-Client-", StringComparison.OrdinalIgnoreCase)
        && name.Length > "WoW-Client-".Length
        && name[("WoW-Client-".Length)..].All(char.IsAsciiDigit);

    /// <summary>The default user-workspace root candidate: $HOME/Games/Zaldano.</summary>
    public static string DefaultRoot(string home) => Path.Combine(home, "Games", "Zaldano");
}

/// <summary>The explicit root-level library completion marker.</summary>
public sealed record LibraryMarker(
    int Schema,
    string Root,
    string LauncherDir,
    DateTimeOffset CompletedAt)
{
    public static LibraryMarker? TryRead(string root)
    {
        try
        {
            string path = Path.Combine(root, LibraryNames.MarkerFile);
            if (!File.Exists(path))
            {
                return null;
            }

            LibraryMarker? marker =
                System.Text.Json.JsonSerializer.Deserialize(File.ReadAllText(path), LibraryJson.Default.LibraryMarker);
            // A marker with a Schema below 1 or a blank Root counts as absent, the same as a
            // missing file or a JSON null document.
            return marker is { Schema: >= 1 } && !string.IsNullOrWhiteSpace(marker.Root) ? marker : null;
        }
        catch (Exception)
        {
            // Any read or parse failure also yields null, so a corrupt marker reads the same as no
            // finished setup.
            return null;
        }
    }

    /// <summary>Writes this marker atomically (temp write + rename).</summary>
    public void Write()
    {
        // The path comes from the recorded Root, not from wherever the marker was read.
        string path = Path.Combine(Root, LibraryNames.MarkerFile);
        // The temp file sits beside the target, so the rename stays within one directory.
        string temp = path + ".tmp";
        // Unlike TryRead, write failures propagate. A stale .tmp file left behind by one is
        // overwritten on the next write.
        File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(this, LibraryJson.Default.LibraryMarker));
        AtomicFile.Replace(temp, path);
    }
}
