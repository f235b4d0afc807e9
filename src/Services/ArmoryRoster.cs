namespace WowLauncher.Services;

/// <summary>A realm's characters (IArmoryService): the names the sync panel shows for character documents. Nothing fills one yet.</summary>
public sealed class ArmoryRoster
{
    public IReadOnlyList<ArmoryCharacter> Characters { get; init; } = [];
}

public sealed record ArmoryCharacter(long Guid, string Name);
