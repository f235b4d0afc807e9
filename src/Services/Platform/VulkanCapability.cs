/*
 * Records whether a Vulkan driver was found, its API version and source, and whether that version
 * reaches 1.3.
 */
namespace WowLauncher.Services.Platform;

public sealed record VulkanCapability(bool DriverFound, Version? ApiVersion, string Source)
{
    public static VulkanCapability None(string source) => new(false, null, source);

    public bool MeetsModernClientRequirement
        => DriverFound && ApiVersion is not null && ApiVersion >= new Version(1, 3);
}
