using System.IO;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;

namespace WowLauncher.Services.Platform;

/// <summary>
/// What the Vulkan loader would enumerate if a game opened it on this machine.
///
/// The probe lives here because it only makes sense on the OS that does the enumerating;
/// callers see the facts, not Win32.
/// </summary>
public sealed record WindowsVulkanFacts(
    bool LoaderPresent,
    IReadOnlyList<string> Manifests,
    Version? ApiVersion,
    string Source,
    string DriverStamp = "")
{
    /// <summary>
    /// The lowest Vulkan API version a driver must report for dxvk to be considered usable.
    /// </summary>
    public static readonly Version DxvkMinimum = new(1, 3);

    /// <summary>Facts for a machine where no loader or driver could be found or read.</summary>
    public static WindowsVulkanFacts None(string source) =>
        new(false, Array.Empty<string>(), null, source, "");

    /// <summary>Whether a dxvk build will find what it needs to switch to d3d9.</summary>
    public bool UsableForDxvk =>
        LoaderPresent
        && Manifests.Count > 0
        && ApiVersion is not null
        && ApiVersion >= DxvkMinimum;

    /// <summary>
    /// Stable across reboots by construction: it names manifests, versions and file stamps, not
    /// the process that probed them, so an unchanged machine re-provisions to the same bytes.
    /// </summary>
    public string Fingerprint =>
        string.Join(';',
            Manifests.Select(m => m.ToLowerInvariant()).Order(StringComparer.Ordinal))
        + "|"
        + (ApiVersion?.ToString() ?? "none")
        + "|"
        + DriverStamp;

    public override string ToString() =>
        $"loader {(LoaderPresent ? "present" : "missing")}, "
        + $"{Manifests.Count} 32-bit driver manifest(s), "
        + $"highest Vulkan {ApiVersion?.ToString() ?? "unknown"} ({Source})";
}

/// <summary>
/// Reads the 32-bit Vulkan loader state the way <c>vulkan-1.dll</c> does.
///
/// The driver override variables are expanded exactly as the loader expands them.
/// </summary>
public static class WindowsVulkan
{
    private const string AdapterClass = @"{4d36e968-e325-11ce-bfc1-08002be10318}";
    private const string SoftwareComponentClass = @"{5c4c3332-344d-483c-8739-259e934c9cc8}";

    /// <summary>
    /// Returns facts rather than throwing, so callers on any OS get the same shape. Off Windows
    /// this is always unusable for dxvk.
    /// </summary>
    public static WindowsVulkanFacts ForCurrentMachine()
    {
        if (!OperatingSystem.IsWindows())
        {
            return WindowsVulkanFacts.None("not Windows");
        }

        try
        {
            var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // SysWOW64 is where 64-bit Windows keeps 32-bit DLLs, which is the loader a 32-bit
            // game would load.
            var sys32 = Path.Combine(windir, "SysWOW64", "vulkan-1.dll");
            var loaderPresent = File.Exists(sys32);

            // Both semicolon lists and directories of .json manifests are accepted, which is what
            // the loader copes with.
            var overrides = Environment.GetEnvironmentVariable("VK_DRIVER_FILES")
                          ?? Environment.GetEnvironmentVariable("VK_ICD_FILENAMES");
            // VK_ADD_DRIVER_FILES only appends and never suppresses the registry list.
            var additions = Environment.GetEnvironmentVariable("VK_ADD_DRIVER_FILES");

            // A replacing override means the registry is not read at all, just as the loader
            // ignores registered drivers in that case.
            var native = string.IsNullOrWhiteSpace(overrides)
                ? RegisteredManifests32()
                : [];

            var candidates = WithEnvironment(native, overrides, additions);
            // The label mentions the variables whenever either one is set, even if a variable
            // contributed nothing readable.
            var source = string.IsNullOrWhiteSpace(overrides) && string.IsNullOrWhiteSpace(additions)
                ? "registry"
                : "registry and VK_* driver variables";

            return FromSources(loaderPresent, candidates, source);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Probe failure is a fact to report, not a reason to refuse to launch.
            return WindowsVulkanFacts.None("could not be read: " + ex.Message);
        }
    }

    /// <summary>
    /// The OS-free core the tests drive: which candidates survive and what the loader would
    /// report as the newest. Only manifests whose API version can be read count.
    /// </summary>
    internal static WindowsVulkanFacts FromSources(
        bool loaderPresent,
        IEnumerable<string> manifestPaths,
        string source)
    {
        var manifests = new List<string>();
        var stamps = new List<string>();
        Version? newest = null;

        // Case-insensitive, so a manifest that is both registered and named in a variable counts
        // once; the first spelling seen is the one kept.
        foreach (var path in manifestPaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var version = VulkanProbe.ReadApiVersion(path);
            // A manifest with no readable API version adds nothing: no count, no stamp, no
            // version.
            if (version is null)
            {
                continue;
            }

            manifests.Add(path);

            // The highest version wins, e.g. manifests reporting 1.2 and 1.3 give 1.3, which
            // clears DxvkMinimum.
            if (newest is null || version > newest)
            {
                newest = version;
            }

            try
            {
                var info = new FileInfo(path);
                stamps.Add(
                    $"{path.ToLowerInvariant()}@" +
                    $"{info.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)}:" +
                    $"{info.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Stamps only make the re-provision check more precise. A file we can see but not
                // stat is one we can still hand to dxvk, so it must not be the reason we do nothing.
                stamps.Add(path.ToLowerInvariant() + "@?");
            }
        }

        // Sorting makes the stamp independent of registry and directory enumeration order, so the
        // Fingerprint only changes when a file does.
        stamps.Sort(StringComparer.Ordinal);

        return new WindowsVulkanFacts(
            loaderPresent,
            manifests,
            newest,
            source,
            string.Join(';', stamps));
    }

    /// <summary>
    /// Expand the loader's environment overrides the way it reads them: a directory contributes
    /// every <c>*.json</c> manifest it holds, and the result is a plain list of file paths.
    /// </summary>
    internal static List<string> WithEnvironment(
        IEnumerable<string> registry,
        string? replace,
        string? add)
    {
        var list = new List<string>();

        // A replacing list discards the registry entirely, while additions are appended in both
        // cases.
        if (string.IsNullOrWhiteSpace(replace))
        {
            list.AddRange(registry);
        }
        else
        {
            list.AddRange(Expand(replace));
        }

        if (!string.IsNullOrWhiteSpace(add))
        {
            list.AddRange(Expand(add));
        }

        return list;
    }

    private static IEnumerable<string> Expand(string list)
    {
        // Empty and whitespace-only entries are dropped, so "a;;b " yields "a" and "b".
        foreach (var entry in list.Split(
                     ';',
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Only the top level of a directory is searched. Anything that is not an existing
            // directory is passed through as a file path.
            if (Directory.Exists(entry))
            {
                string[] found;
                try
                {
                    found = Directory.GetFiles(entry, "*.json");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // An unreadable directory contributes nothing, but the remaining entries are
                    // still expanded.
                    continue;
                }

                // The order is fixed because GetFiles does not guarantee one.
                foreach (var f in found.Order(StringComparer.OrdinalIgnoreCase))
                {
                    yield return f;
                }
            }
            else
            {
                yield return entry;
            }
        }
    }

    /// <summary>
    /// Enumerate the places a Windows machine tells the WOW64 loader where 32-bit driver
    /// manifests are: the adapter and software-component class keys, and the Wow6432Node
    /// Khronos driver list. Class key values may be REG_SZ or REG_MULTI_SZ.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static List<string> RegisteredManifests32()
    {
        var list = new List<string>();

        // This is the 64-bit view on purpose: the WOW6432Node path is spelled out below, so a
        // 32-bit or 64-bit launcher reads the same keys.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        foreach (var cls in new[] { AdapterClass, SoftwareComponentClass })
        {
            using var key = TryOpen(hklm, @"SYSTEM\CurrentControlSet\Control\Class\" + cls);
            if (key is null)
            {
                continue;
            }

            // Each device is read on its own, so one unreadable subkey does not hide the others.
            foreach (var child in SafeSubKeyNames(key))
            {
                using var device = TryOpen(key, child);
                if (device is null)
                {
                    continue;
                }

                object? value;
                try
                {
                    value = device.GetValue("VulkanDriverNameWow");
                }
                catch (Exception ex) when (ex is System.Security.SecurityException
                    or UnauthorizedAccessException or IOException)
                {
                    continue;
                }

                // A value of any other type, or a missing value, is skipped.
                switch (value)
                {
                    case string single when !string.IsNullOrWhiteSpace(single):
                        list.Add(single);
                        break;
                    case string[] multi:
                        list.AddRange(multi.Where(m => !string.IsNullOrWhiteSpace(m)));
                        break;
                }
            }
        }

        // Value names are manifest paths; a DWORD of zero marks an enabled driver.
        using var khronos = TryOpen(hklm, @"SOFTWARE\WOW6432Node\Khronos\Vulkan\Drivers");
        if (khronos is not null)
        {
            string[] names;
            try
            {
                names = khronos.GetValueNames();
            }
            catch (Exception ex) when (ex is System.Security.SecurityException
                or UnauthorizedAccessException or IOException)
            {
                names = Array.Empty<string>();
            }

            foreach (var name in names)
            {
                object? value;
                try
                {
                    value = khronos.GetValue(name);
                }
                catch (Exception ex) when (ex is System.Security.SecurityException
                    or UnauthorizedAccessException or IOException)
                {
                    continue;
                }

                // A REG_DWORD arrives as int. A nonzero value or any other type means the driver
                // is not counted.
                if (value is int first32 && first32 == 0 && !string.IsNullOrWhiteSpace(name))
                {
                    list.Add(name);
                }
            }
        }

        return list;
    }

    [SupportedOSPlatform("windows")]
    private static RegistryKey? TryOpen(RegistryKey parent, string sub)
    {
        try
        {
            // Returns null for an absent key as well as for a denied one; callers treat both the
            // same way.
            return parent.OpenSubKey(sub);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static string[] SafeSubKeyNames(RegistryKey key)
    {
        try
        {
            return key.GetSubKeyNames();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            return Array.Empty<string>();
        }
    }
}
