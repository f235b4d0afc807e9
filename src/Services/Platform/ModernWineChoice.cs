/*
 * Immutable record with value equality, pairing a chosen path with a boolean flag.
 */
namespace WowLauncher.Services.Platform;

public sealed record ModernWineChoice(string Path, bool IsWineGe);
