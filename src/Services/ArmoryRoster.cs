namespace WowLauncher.Services;

/// <summary>A realm's characters (IArmoryService). Nothing fills one yet.</summary>
public sealed class ArmoryRoster
{
}
