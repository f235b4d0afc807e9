/*
 * Lists the physical GPUs that the Vulkan loader reports on Linux, giving each as hex vendor and
 * device IDs plus a name. Enumerate creates a bare instance from a zeroed create-info block and
 * asks for the device count. It then fills a handle array and reads each device's properties from
 * one scratch buffer at fixed byte offsets. The instance and all unmanaged buffers are released in
 * the finally block, so early returns do not skip cleanup. A missing or unloadable loader, or a
 * native fault, yields an empty list instead of an exception.
 */
using System.Runtime.InteropServices;

namespace WowLauncher.Services.Platform;

public sealed record VulkanDevice(string VendorId, string DeviceId, string Name)
{
    /// <summary>
    /// Joins the two IDs with a colon, so vendor "1234" and device "abcd" give "1234:abcd".
    /// </summary>
    public string VendorDevice => $"{VendorId}:{DeviceId}";
}

public static class VulkanDeviceNames
{
    const string Loader = "libvulkan.so.1";
    const int VkSuccess = 0;
    const int VkIncomplete = 5;
    const int VkStructureTypeInstanceCreateInfo = 1;
    const int InstanceCreateInfoBytes = 64;
    const int PropertiesBufferBytes = 4096;
    const int VendorIdOffset = 8;
    const int DeviceIdOffset = 12;
    const int DeviceNameOffset = 20;
    const int DeviceNameBytes = 256;

    [DllImport(Loader, EntryPoint = "vkCreateInstance")]
    static extern int CreateInstance(nint createInfo, nint allocator, out nint instance);

    [DllImport(Loader, EntryPoint = "vkDestroyInstance")]
    static extern void DestroyInstance(nint instance, nint allocator);

    [DllImport(Loader, EntryPoint = "vkEnumeratePhysicalDevices")]
    static extern int EnumeratePhysicalDevices(nint instance, ref uint count, nint devices);

    [DllImport(Loader, EntryPoint = "vkGetPhysicalDeviceProperties")]
    static extern void GetPhysicalDeviceProperties(nint device, nint properties);

    public static IReadOnlyList<VulkanDevice> Enumerate()
    {
        // Other platforms get an empty list without any call into the loader.
        if (!OperatingSystem.IsLinux())
            return Array.Empty<VulkanDevice>();

        var devices = new List<VulkanDevice>();
        var createInfo = nint.Zero;
        var instance = nint.Zero;
        var deviceList = nint.Zero;
        var properties = nint.Zero;
        try
        {
            createInfo = Marshal.AllocHGlobal(InstanceCreateInfoBytes);
            // Zeroing leaves every field except the structure type empty, so no pointer or count
            // in the block holds leftover memory.
            Zero(createInfo, InstanceCreateInfoBytes);
            Marshal.WriteInt32(createInfo, 0, VkStructureTypeInstanceCreateInfo);

            if (CreateInstance(createInfo, nint.Zero, out instance) != VkSuccess || instance == nint.Zero)
                return devices;

            uint count = 0;
            // Passing a null array makes this first call report only the count; VkIncomplete is
            // accepted alongside success.
            int result = EnumeratePhysicalDevices(instance, ref count, nint.Zero);
            if ((result != VkSuccess && result != VkIncomplete) || count == 0)
                return devices;

            // checked turns an oversized count into an OverflowException instead of a wrapped
            // allocation size.
            deviceList = Marshal.AllocHGlobal(checked((int)count * nint.Size));
            result = EnumeratePhysicalDevices(instance, ref count, deviceList);
            if (result != VkSuccess && result != VkIncomplete)
                return devices;

            properties = Marshal.AllocHGlobal(PropertiesBufferBytes);
            var nameBytes = new byte[DeviceNameBytes];
            for (int i = 0; i < count; i++)
            {
                var device = Marshal.ReadIntPtr(deviceList, i * nint.Size);
                // Re-zeroed for each device so values from the previous device cannot carry over.
                Zero(properties, PropertiesBufferBytes);
                GetPhysicalDeviceProperties(device, properties);

                uint vendor = unchecked((uint)Marshal.ReadInt32(properties, VendorIdOffset));
                uint deviceId = unchecked((uint)Marshal.ReadInt32(properties, DeviceIdOffset));
                Marshal.Copy(properties + DeviceNameOffset, nameBytes, 0, DeviceNameBytes);
                // The name field is NUL-terminated; if no terminator is found, all 256 bytes are
                // decoded.
                int length = Array.IndexOf(nameBytes, (byte)0);
                var name = System.Text.Encoding.UTF8.GetString(
                    nameBytes,
                    0,
                    length < 0 ? DeviceNameBytes : length).Trim();
                // Devices whose name is blank after trimming are left out.
                if (name.Length == 0)
                    continue;

                // "x4" gives lowercase hex padded to at least four digits, so 16 becomes "0010".
                devices.Add(new VulkanDevice(
                    vendor.ToString("x4", System.Globalization.CultureInfo.InvariantCulture),
                    deviceId.ToString("x4", System.Globalization.CultureInfo.InvariantCulture),
                    name));
            }
            return devices;
        }
        catch (Exception exception) when (exception is
            DllNotFoundException or EntryPointNotFoundException or
            BadImageFormatException or SEHException)
        {
            return Array.Empty<VulkanDevice>();
        }
        finally
        {
            // A fault while destroying the instance is swallowed so the buffers below are still
            // freed.
            if (instance != nint.Zero)
            {
                try { DestroyInstance(instance, nint.Zero); }
                catch (SEHException) { /* loader teardown faulted */ }
            }
            if (properties != nint.Zero) Marshal.FreeHGlobal(properties);
            if (deviceList != nint.Zero) Marshal.FreeHGlobal(deviceList);
            if (createInfo != nint.Zero) Marshal.FreeHGlobal(createInfo);
        }
    }

    static void Zero(nint memory, int bytes)
    {
        for (int i = 0; i < bytes; i++)
            Marshal.WriteByte(memory, i, 0);
    }
}
