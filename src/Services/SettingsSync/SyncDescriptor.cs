namespace WowLauncher.Services.SettingsSync;

/// <summary>
/// One kind of settings document: its family (the key's third segment), the capability family
/// that switches it, account-wide or per character, the key's type segment, its file layout and
/// size cap, and whether the launcher restores it.
/// </summary>
public sealed record SyncDescriptor(string Family, string SwitchFamily, bool IsCharacter, string TypeSegment,
    DescriptorFormat Format, int MaxBytes, bool ImplementedByLauncher = true);

public static class SyncDescriptors
{
    private static SyncDescriptor Container(string family, bool character, uint type) =>
        new(family, family, character, type.ToString(System.Globalization.CultureInfo.InvariantCulture),
            DescriptorFormat.Container, ModernAccountDataFiles.MaxFileSize);

    /// <summary>The account-data types of the modern client (0-12) and the raw CUF file.</summary>
    public static readonly IReadOnlyList<SyncDescriptor> All =
    [
        Container("config", false, 0), Container("config", true, 1),
        Container("bindings", false, 2), Container("bindings", true, 3),
        Container("macros", false, 4), Container("macros", true, 5),
        Container("layout", true, 6), Container("chat", true, 7),
        Container("tts", false, 8), Container("tts", true, 9),
        Container("flagged", false, 10), Container("flagged", true, 11),
        Container("clickbindings", true, 12),
        new("cuf", "cuf", false, "cuf", DescriptorFormat.RawCuf, RawCufValidator.PacketMaxBytes),
    ];
}
