/*
 * Declares an immutable positional record that carries four strings together, compared by value.
 */
namespace WowLauncher.Services.Platform;

public sealed record LibraryHandoff(string Root, string Nonce, string LauncherDir, string OriginPath);
