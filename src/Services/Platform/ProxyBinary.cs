using Serilog;

namespace WowLauncher.Services.Platform;

/// <summary>
/// A copy of the proxy binary staged into the client directory.
/// <see cref="RequiresOpenSsl"/> marks a binary that is linked against OpenSSL.
/// </summary>
public sealed record ProxyBinary(string Path, bool RequiresOpenSsl);
