using System.Globalization;

namespace WowLauncher.Services.SettingsSync;

/// <summary>
/// One settings document as the sync API names it:
/// <c>v1/&lt;flavor&gt;-&lt;build&gt;/&lt;family&gt;/&lt;account|character&gt;/&lt;realmSlug&gt;/&lt;guidLow-guidHigh or "-"&gt;/&lt;type&gt;</c>,
/// for example <c>v1/classic-era-42597/bindings/account/elwynn/-/2</c>. The realm proxy keeps the
/// document as <see cref="FileName"/> in <c>AccountData/&lt;account&gt;/&lt;realm&gt;/</c>.
/// </summary>
public sealed record SyncDocumentKey(string Key, SyncDescriptor Descriptor, string RealmSlug, ulong GuidLow, ulong GuidHigh)
{
    /// <summary>Null for a malformed key or one no descriptor knows.</summary>
    public static SyncDocumentKey? Parse(string key, IReadOnlyList<SyncDescriptor>? descriptors = null)
    {
        var s = key.Split('/');
        if (s.Length != 7 || s[0] != "v1" || s.Any(p => p.Length == 0)) return null;
        var flavorEnd = s[1].LastIndexOf('-');
        if (flavorEnd <= 0 || !uint.TryParse(s[1].AsSpan(flavorEnd + 1), NumberStyles.None, CultureInfo.InvariantCulture, out _))
            return null;
        var descriptor = (descriptors ?? SyncDescriptors.All).FirstOrDefault(d =>
            d.Family == s[2] && (d.IsCharacter ? "character" : "account") == s[3] && d.TypeSegment == s[6]);
        if (descriptor == null) return null;
        if (!descriptor.IsCharacter) return s[5] == "-" ? new(key, descriptor, s[4], 0, 0) : null;
        var guid = s[5].Split('-');
        return guid.Length == 2
               && ulong.TryParse(guid[0], NumberStyles.None, CultureInfo.InvariantCulture, out var low)
               && ulong.TryParse(guid[1], NumberStyles.None, CultureInfo.InvariantCulture, out var high)
            ? new(key, descriptor, s[4], low, high)
            : null;
    }

    public string Family => Descriptor.Family;
    public bool IsCharacter => Descriptor.IsCharacter;
    public DescriptorFormat Format => Descriptor.Format;

    /// <summary>The account-data type, the u32 at offset 24 of a container file.</summary>
    public uint Type => uint.TryParse(Descriptor.TypeSegment, NumberStyles.None, CultureInfo.InvariantCulture, out var t) ? t : 0;

    /// <summary>The proxy names the realm folder after the realm; it is matched ignoring case.</summary>
    public string RealmFolder => RealmSlug;

    /// <summary>The proxy's file: one per account-wide type, one per character and type, and the raw CUF file.</summary>
    public string FileName => Format == DescriptorFormat.RawCuf ? "cuf.bin"
        : IsCharacter ? $"data-{Type}-{GuidLow}-{GuidHigh}.bin"
        : $"data-{Type}.bin";
}
