namespace WowLauncher.Services;

/// <summary>A realm's characters (IArmoryService): the names the sync panel shows for character documents.</summary>
public sealed class ArmoryRoster
{
    public IReadOnlyList<ArmoryCharacter> Characters { get; init; } = [];
}

public sealed record ArmoryCharacter(long Guid, string Name);

// MERGE NOTE: ExternalIntegrationContracts.cs (out of the build on this branch) declares IArmoryService;
// drop this copy when that file joins the build.
public interface IArmoryService
{
    Task<ArmoryRoster> GetCharactersAsync(string realmId, CancellationToken ct = default);
}
