using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace WowLauncher.Services.Platform;

/// <summary>
/// One DRM GPU as the kernel reports it: a <c>cardN</c> under <c>/sys/class/drm</c>.
/// </summary>
/// <param name="Card">The kernel's card name, for example <c>card0</c>.</param>
/// <param name="VendorId">The PCI vendor identifier, four lowercase hex digits.</param>
/// <param name="DeviceId">The PCI device identifier, four lowercase hex digits.</param>
/// <param name="BootVga">Whether this is the GPU the machine booted on.</param>
/// <param name="ConnectedOutputs">How many of the card's outputs report a monitor attached.</param>
public sealed record DrmGpu(string Card, string VendorId, string DeviceId, bool BootVga, int ConnectedOutputs)
{
    /// <summary>The <c>VID:DID</c> pair, as Mesa's device-select variable expects it.</summary>
    public string VendorDevice => $"{VendorId}:{DeviceId}";
}

/// <summary>
/// Decides which GPU the game should render on when more than one GPU drives monitors.
///
/// <para>
/// When exactly one of the monitor-driving GPUs is the boot GPU, the game is pinned to it: through
/// <c>DXVK_FILTER_DEVICE_NAME</c> and <c>VKD3D_FILTER_DEVICE_NAME</c> when its Vulkan device name is
/// known and unique, otherwise through <c>MESA_VK_DEVICE_SELECT=vvvv:dddd!</c>.
/// </para>
/// </summary>
public static class LinuxGpuPick
{
    /// <summary>Mesa's Vulkan device-select variable.</summary>
    public const string EnvironmentVariable = "MESA_VK_DEVICE_SELECT";

    /// <summary>DXVK's device-name filter variable.</summary>
    public const string DxvkFilterVariable = "DXVK_FILTER_DEVICE_NAME";

    /// <summary>The D3D12 twin of <see cref="DxvkFilterVariable"/>.</summary>
    public const string Vkd3dFilterVariable = "VKD3D_FILTER_DEVICE_NAME";

    /// <summary>
    /// Decides which GPU, if any, to pin the game to, and why.
    /// </summary>
    /// <param name="gpus">Every GPU the kernel can see.</param>
    /// <param name="vulkanDevices">The Vulkan devices in enumeration order, for reading their names.</param>
    /// <returns>The pin and a human-readable reason, or a pin-free decision when there is nothing to choose between.</returns>
    public static LinuxGpuDecision Decide(
        IReadOnlyList<DrmGpu> gpus,
        Func<IReadOnlyList<VulkanDevice>>? vulkanDevices = null)
    {
        ArgumentNullException.ThrowIfNull(gpus);

        // The monitor count, not the GPU count, decides whether a pin is needed. A second GPU with
        // no monitors falls through to the no-pin answer below.
        var cards = gpus.Where(g => g.ConnectedOutputs > 0).ToList();
        // With zero or one GPU there is nothing to choose, whatever the monitors say.
        if (gpus.Count < 2)
        {
            return new LinuxGpuDecision(null, $"{gpus.Count} GPU(s) found; nothing to choose");
        }

        if (cards.Count < 2)
        {
            return new LinuxGpuDecision(null, $"{gpus.Count} GPUs, {cards.Count} with a monitor attached; leaving Proton's default");
        }

        // Two or more GPUs drive monitors: pin the boot GPU, if there is exactly one.
        var boot = cards.Where(g => g.BootVga).ToList();
        // Zero boot GPUs among the monitor drivers, for example when the boot GPU drives no
        // monitor, or more than one, leaves no single pick, so nothing is pinned.
        if (boot.Count != 1)
        {
            return new LinuxGpuDecision(
                null,
                $"{cards.Count} GPUs drive monitors but {boot.Count} of them are the boot GPU; leaving Proton's default");
        }

        var pick = boot[0];
        var (name, how) = ResolveName(pick, vulkanDevices);
        return new LinuxGpuDecision(
            pick,
            $"{cards.Count} GPUs drive monitors ({string.Join(", ", cards.Select(Describe))}); " +
            $"pinning the boot GPU {pick.Card} {pick.VendorDevice} {how}",
            name);
    }

    // The Vulkan device name for the pick, when it can be used as a device-name filter; otherwise null and
    // the pin falls back to Mesa's vendor:device variable.
    private static (string? Name, string How) ResolveName(DrmGpu pick, Func<IReadOnlyList<VulkanDevice>>? vulkanDevices)
    {
        if (vulkanDevices is null)
        {
            return (null, $"via {EnvironmentVariable} (no Vulkan device names offered)");
        }

        IReadOnlyList<VulkanDevice> list;
        try
        {
            list = vulkanDevices();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return (null, $"via {EnvironmentVariable} (Vulkan device names unreadable: {ex.Message})");
        }

        // The first Vulkan device with the same PCI id wins. Two identical cards therefore both
        // match, and the second one then shows up as ambiguous below.
        var match = list.FirstOrDefault(d =>
            string.Equals(d.VendorDevice, pick.VendorDevice, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            return (null, $"via {EnvironmentVariable} ({list.Count} Vulkan device(s), none with PCI id {pick.VendorDevice})");
        }

        // The name filters match on a substring, so a name that another device also contains cannot
        // be picked without dragging that device along too.
        var ambiguous = list.Count(d => !ReferenceEquals(d, match) && d.Name.Contains(match.Name, StringComparison.Ordinal));
        if (ambiguous > 0)
        {
            return (null, $"via {EnvironmentVariable} (device name \"{match.Name}\" is not unique, {ambiguous} other device(s) match it)");
        }

        return (match.Name, $"via {DxvkFilterVariable}/{Vkd3dFilterVariable}=\"{match.Name}\"");
    }

    /// <summary>
    /// Every DRM GPU the kernel exposes, in card order.
    /// </summary>
    public static IReadOnlyList<DrmGpu> ReadSysfs(string drmRoot = "/sys/class/drm")
    {
        var gpus = new List<DrmGpu>();
        string[] entries;
        try
        {
            if (!Directory.Exists(drmRoot))
            {
                // A missing root or an unreadable directory gives an empty list, which Decide
                // reports as nothing to choose.
                return gpus;
            }

            // Entries are taken once, so a connector added during the scan is not seen.
            entries = [.. Directory.GetFileSystemEntries(drmRoot).Select(Path.GetFileName).Where(n => n is not null).Select(n => n!)];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return gpus;
        }

        // `card0` and not `card0-DP-2` (a connector) or `renderD128` (a render node).
        foreach (var card in entries.Where(n => CardName.IsMatch(n)).OrderBy(n => n, StringComparer.Ordinal))
        {
            var device = Path.Combine(drmRoot, card, "device");
            var vendor = ReadId(Path.Combine(device, "vendor"));
            var devId = ReadId(Path.Combine(device, "device"));
            // A card whose vendor or device id cannot be read is dropped entirely, so its monitors
            // are not counted either.
            if (vendor is null || devId is null)
            {
                continue;
            }

            // A missing or unreadable boot_vga reads as not the boot GPU.
            var boot = ReadTrimmed(Path.Combine(device, "boot_vga")) == "1";

            // `card1-DP-2` is one of `card1`'s outputs.
            var outputs = 0;
            var prefix = card + "-";
            // The dash in the prefix keeps card1 from counting card10's connectors such as
            // card10-HDMI-A-1.
            foreach (var connector in entries.Where(n => n.StartsWith(prefix, StringComparison.Ordinal)))
            {
                if (ReadTrimmed(Path.Combine(drmRoot, connector, "status")) == "connected")
                {
                    outputs++;
                }
            }

            gpus.Add(new DrmGpu(card, vendor, devId, boot, outputs));
        }

        return gpus;
    }

    /// <summary>
    /// The live answer for this machine.
    /// </summary>
    public static LinuxGpuDecision ForThisMachine()
    {
        return Decide(ReadSysfs(), VulkanDeviceNames.Enumerate);
    }

    /// <summary>
    /// Whether Mesa's device-select Vulkan implicit layer is installed in any of the given directories.
    /// </summary>
    /// <remarks>
    /// Any <c>*.json</c> manifest whose file name contains <c>device_select</c> counts.
    /// </remarks>
    public static bool DeviceSelectLayerPresent(IEnumerable<string> implicitLayerDirs)
    {
        foreach (var dir in implicitLayerDirs)
        {
            try
            {
                // Each directory is tried on its own, so one unreadable directory does not hide a
                // layer in a later one.
                if (Directory.Exists(dir) && Directory.EnumerateFiles(dir, "*.json").Any(f => Path.GetFileName(f).Contains(
                        "device_select", StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Unreadable is not installed; keep looking.
            }
        }

        return false;
    }

    /// <summary>The implicit Vulkan layer directories for the current user, without duplicates.</summary>
    public static IReadOnlyList<string> ImplicitLayerDirsForCurrentUser()
    {
        var dirs = new List<string>();
        var xdgData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        dirs.Add(!string.IsNullOrEmpty(xdgData)
            ? Path.Combine(xdgData, "vulkan", "implicit_layer.d")
            : Path.Combine(home, ".local", "share", "vulkan", "implicit_layer.d"));

        var xdgDirs = Environment.GetEnvironmentVariable("XDG_DATA_DIRS");
        // An unset or empty XDG_DATA_DIRS falls back to /usr/local/share and /usr/share. Empty
        // entries such as the one in "a::b" are skipped.
        var dataDirs = string.IsNullOrEmpty(xdgDirs) ? ["/usr/local/share", "/usr/share"] : xdgDirs.Split(':', StringSplitOptions.RemoveEmptyEntries);
        foreach (var dataDir in dataDirs)
        {
            dirs.Add(Path.Combine(dataDir, "vulkan", "implicit_layer.d"));
        }

        // These fixed paths are added even when XDG_DATA_DIRS already produced them.
        dirs.Add("/etc/vulkan/implicit_layer.d");
        dirs.Add("/usr/share/vulkan/implicit_layer.d");
        // Distinct keeps the first occurrence, so the user directory stays first. With default
        // settings /usr/share/vulkan/implicit_layer.d appears twice before this step and once
        // after it.
        return dirs.Distinct(StringComparer.Ordinal).ToList();
    }

    private static string Describe(DrmGpu g) =>
        $"{g.Card}={g.VendorDevice} monitors={g.ConnectedOutputs}{(g.BootVga ? " boot" : "")}";

    private static readonly Regex CardName = new(@"^card\d+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static string? ReadTrimmed(string path)
    {
        try
        {
            // A missing file gives null, the same as an unreadable one, so callers cannot tell the
            // two apart.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // The sysfs file holds `0x10de\n`. Drop the prefix and return four lowercase hex digits.
    private static string? ReadId(string path)
    {
        var raw = ReadTrimmed(path);
        if (raw is null)
        {
            return null;
        }

        // The prefix check ignores case, so "0X10DE" and "0x10de" both give "10de".
        if (raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            raw = raw[2..];
        }

        // Re-formatting pads and lowercases, so "0x1" becomes "0001" and "10DE" becomes "10de".
        // This keeps the ids comparable with the Vulkan list and the game log.
        return !int.TryParse(raw, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var id)
            ? null
            : id.ToString("x4", System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Whether the game is pinned to a GPU, and the variables that pin it.
/// </summary>
/// <param name="Pick">The GPU to pin, or null when there is nothing to choose between.</param>
/// <param name="Reason">Why, for the About panel, the troubleshooting summary, and the log.</param>
/// <param name="DeviceName">The Vulkan device name to filter Proton's d3d12 stack onto, or null when the Mesa device pin is the only route.</param>
public sealed record LinuxGpuDecision(DrmGpu? Pick, string Reason, string? DeviceName = null)
{
    /// <summary>Whether a pin will be applied.</summary>
    public bool Pinned => Pick is not null;

    /// <summary>Whether the pin is delivered through Mesa's device-select variable rather than a driver filter.</summary>
    public bool UsesMesaDeviceSelect => Pick is not null && DeviceName is null;

    /// <summary>The variable's value with its terminating <c>!</c>, or null when Mesa's variable is not in play.</summary>
    public string? VulkanDeviceSelect => Pick is null || DeviceName is not null
        ? null
        : Pick.VendorDevice + "!";

    /// <summary>The variables Proton has to be launched with, empty when nothing is pinned.</summary>
    public IReadOnlyDictionary<string, string> EnvironmentVariables
    {
        get
        {
            var vars = new Dictionary<string, string>(StringComparer.Ordinal);
            if (Pick is null)
            {
                return vars;
            }

            // A device name replaces the Mesa variable rather than adding to it. The two routes
            // are never set together, which matches UsesMesaDeviceSelect.
            if (DeviceName is not null)
            {
                vars[LinuxGpuPick.DxvkFilterVariable] = DeviceName;
                vars[LinuxGpuPick.Vkd3dFilterVariable] = DeviceName;
            }
            else
            {
                // Same value as VulkanDeviceSelect, trailing "!" included.
                vars[LinuxGpuPick.EnvironmentVariable] = Pick.VendorDevice + "!";
            }

            return vars;
        }
    }
}

/// <summary>
/// Which GPU the game client put its rendering on, read from its own log.
/// </summary>
/// <remarks>
/// The client lists one <c>Adapter N: "<i>name</i>" … vendor:0x… device:0x…</c> line per device, and then
/// its selection as <c>Choosing …: "<i>name</i>"</c>.
/// </remarks>
public sealed record GxLogGpuChoice(string? ChosenName, string? VendorId, string? DeviceId, string ChoiceLine)
{
    // `GxAdapter: Adapter 1: "NVIDIA GeForce GTX 1050 Ti" driver:"nvoglv64.dll" vendor:0x10de device:0x1c82`.
    private static readonly Regex AdapterLine = new(
        @"Adapter\s+\d+:\s+""(?<name>[^""]+)"".*?vendor:0x(?<vendor>[0-9a-fA-F]+)\s+device:0x(?<device>[0-9a-fA-F]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex ChoosingLine = new(
        @"(?<line>Choosing [^:""]*:\s+""(?<name>[^""]+)"")",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The <c>VID:DID</c> of the chosen device, lowercase four hex digits each, or null when unknown.</summary>
    public string? VendorDevice => VendorId is not null && DeviceId is not null
        ? VendorId + ":" + DeviceId
        : null;

    /// <summary>
    /// Reads the last selection out of one launch's log.
    /// </summary>
    public static GxLogGpuChoice? Parse(string gxLogText)
    {
        if (string.IsNullOrEmpty(gxLogText))
        {
            return null;
        }

        // The log opens each run with `LogOpen ...`, and the last one is ours. Anything before belongs
        // to an earlier launch.
        var start = gxLogText.LastIndexOf("LogOpen", StringComparison.Ordinal);
        // Without any LogOpen marker the whole text is treated as one launch.
        var section = start < 0 ? gxLogText : gxLogText[start..];

        // Only the last selection in the launch counts, if the client chose more than once.
        var choosing = ChoosingLine.Matches(section).LastOrDefault();
        if (choosing is null)
        {
            return null;
        }

        var chosenName = choosing.Groups["name"].Value;
        string? vendor = null;
        string? device = null;
        // The first adapter line whose quoted name equals the chosen name exactly supplies the
        // ids. When none does, both ids stay null and VendorDevice is null.
        foreach (System.Text.RegularExpressions.Match m in AdapterLine.Matches(section))
        {
            if (string.Equals(m.Groups["name"].Value, chosenName, StringComparison.Ordinal))
            {
                // Parsing and re-formatting as four lowercase digits makes "0x10DE" read as
                // "10de", the same form ReadId produces.
                vendor = int.Parse(m.Groups["vendor"].Value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture)
                    .ToString("x4", System.Globalization.CultureInfo.InvariantCulture);
                device = int.Parse(m.Groups["device"].Value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture)
                    .ToString("x4", System.Globalization.CultureInfo.InvariantCulture);
                break;
            }
        }

        // ChoiceLine holds only the matched "Choosing …: "name"" text, not the whole log line.
        return new GxLogGpuChoice(chosenName, vendor, device, choosing.Groups["line"].Value);
    }
}
