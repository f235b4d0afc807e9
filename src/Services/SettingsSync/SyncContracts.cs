/*
 * Decides which sync families are usable for a given backend mode, wraps call outcomes as a status
 * plus an optional value, and defines the data shapes for capabilities, document heads, revisions,
 * restore requests and conflicts. Family lookups fail closed: Off mode, a missing family or a
 * false flag all read as inactive. Capability equality and hashing compare the mode and the family
 * map by content, so two capabilities built separately with the same entries are treated as equal.
 */
using System.Text.Json.Serialization;

namespace WowLauncher.Services.SettingsSync;

/// <summary>Resolved switch state for the UI: backend mode plus which families the backend will carry.
/// Families may be unknown before load; unknown never behaves as active.</summary>
public sealed class SyncCapability : IEquatable<SyncCapability>
{
    /// <summary>
    /// Because the mode is Off, every family check on this instance is false, whatever the bindings
    /// flag says.
    /// </summary>
    public static readonly SyncCapability Off = new(SyncMode.Off, false);

    private readonly IReadOnlyDictionary<string, bool> _families;

    public SyncCapability(SyncMode mode, IReadOnlyDictionary<string, bool> families)
    {
        Mode = mode;
        _families = families;
    }

    /// <summary>
    /// Builds a map with only the "bindings" family, using ordinal key matching.
    /// </summary>
    public SyncCapability(SyncMode mode, bool bindings) : this(mode, new Dictionary<string, bool>(StringComparer.Ordinal)
    {
        ["bindings"] = bindings,
    })
    {
    }

    public SyncMode Mode { get; }
    public IReadOnlyDictionary<string, bool> Families => _families;

    /// <summary>True only when the backend switch is on AND the family is known true (fail-closed on unknown).</summary>
    public bool IsActive(string family) =>
        Mode != SyncMode.Off && _families.TryGetValue(family, out bool active) && active;

    /// <summary>
    /// Restore needs the full On mode; UploadOnly still allows IsActive but never restore.
    /// </summary>
    public bool RestoreAllowed(string family) => Mode == SyncMode.On && IsActive(family);

    /// <summary>
    /// Only descriptors implemented by the launcher count, and each family is checked once. For
    /// example, two descriptors on "bindings" plus one on an unimplemented family give a single
    /// check of "bindings". An empty sequence gives false.
    /// </summary>
    public bool AnyActive(IEnumerable<SyncDescriptor> descriptors) =>
        Mode != SyncMode.Off && descriptors
            .Where(d => d.ImplementedByLauncher)
            .Select(d => d.SwitchFamily)
            .Distinct(StringComparer.Ordinal)
            .Any(IsActive);

    public bool BindingsActive => IsActive("bindings");

    /// <summary>
    /// Matching counts, plus every key in this map being found in the other with the same flag,
    /// means both maps hold the same entries.
    /// </summary>
    public bool Equals(SyncCapability? other)
    {
        if (other is null || Mode != other.Mode || _families.Count != other._families.Count)
            return false;

        foreach ((string family, bool active) in _families)
        {
            if (!other._families.TryGetValue(family, out bool otherActive) || otherActive != active)
                return false;
        }

        return true;
    }

    public override bool Equals(object? obj) => obj is SyncCapability other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Mode);
        // Keys are hashed in ordinal order, so equal maps built in a different insertion order
        // still hash the same, as Equals requires.
        foreach (string family in _families.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            hash.Add(family, StringComparer.Ordinal);
            hash.Add(_families[family]);
        }

        return hash.ToHashCode();
    }
}


public sealed record SyncResult<T>(SyncCallStatus Status, T? Value)
{
    public bool Ok => Status == SyncCallStatus.Ok;

    public static SyncResult<T> Of(T value) => new(SyncCallStatus.Ok, value);

    /// <summary>
    /// A failed result may still carry a value next to its non-Ok status.
    /// </summary>
    public static SyncResult<T> Fail(SyncCallStatus status, T? value = default) => new(status, value);
}

public sealed class SyncCapabilitiesDto
{
    public string? Mode { get; set; }
    public Dictionary<string, bool>? Families { get; set; }
    public int ApiVersion { get; set; }
}

public sealed class SyncDocumentHeadDto
{
    public string Key { get; set; } = "";
    public string? ActiveRevision { get; set; }
    /// <summary>
    /// A head with no state in the incoming data keeps the default of "active".
    /// </summary>
    public string? State { get; set; } = "active";
    public string? Sha256 { get; set; }
    public long? ByteLength { get; set; }
    public long UpdatedAt { get; set; }
    public List<string>? ConflictCandidates { get; set; } = [];
}

public sealed class SyncDocumentListDto
{
    public List<SyncDocumentHeadDto> Documents { get; set; } = [];
}

public sealed class SyncRevisionDto
{
    public string Revision { get; set; } = "";
    public string Kind { get; set; } = "normal";
    public string? ParentRevision { get; set; }
    public string Sha256 { get; set; } = "";
    public long ByteLength { get; set; }
    public long CreatedAt { get; set; }
    public string DeviceId { get; set; } = "";
    public string DeviceLabel { get; set; } = "";
    public string? RestoredFrom { get; set; }
    public string? PayloadB64 { get; set; }
}

public sealed class SyncRevisionListDto
{
    public List<SyncRevisionDto> Revisions { get; set; } = [];
}

public sealed class SyncRestoreRequestDto
{
    public string FromRevision { get; set; } = "";
    public string IfMatch { get; set; } = "";
    public string ClientUploadId { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string DeviceLabel { get; set; } = "";
}

public sealed class SyncConflictDto
{
    public SyncDocumentHeadDto? Head { get; set; }
}
