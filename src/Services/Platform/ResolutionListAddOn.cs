using Serilog;

namespace WowLauncher.Services.Platform;

/// <summary>
/// Makes sure the client's add-on folder for the resolution list exists.
/// The folder is only created when the client directory holds a Data folder
/// with the carrier archive in it. It is created empty; its contents are not
/// written or checked here.
/// </summary>
internal static class ResolutionListAddOn
{
    internal const string FolderName = "!ZaldanoResolutionFix";
    internal const string CarrierArchive = "patch-3.MPQ";

    /// <summary>
    /// Ensures <c>Interface\AddOns\&lt;folder&gt;</c> exists under the client
    /// directory. Existing components are matched case-insensitively, so an
    /// existing tree keeps its casing and gains no duplicate folders.
    /// Returns false when the client directory, Data or Data\&lt;carrier&gt;
    /// is missing, or when the folder could not be created; returns true when
    /// the folder already existed or was created. Nothing is written under Data.
    /// </summary>
    internal static bool EnsureFolder(string clientDirectory, ILogger log)
    {
        // This is outside the try, so a null logger throws to the caller.
        ArgumentNullException.ThrowIfNull(log);
        // A blank path returns false without logging.
        if (string.IsNullOrWhiteSpace(clientDirectory)) return false;

        try
        {
            if (!Directory.Exists(clientDirectory)) return false;
            var data = Existing(clientDirectory, "Data");
            // Existing may return a file, so a file named Data is rejected here, as a directory
            // named like the archive is below.
            if (data == null || !Directory.Exists(data)) return false;
            var carrier = Existing(data, CarrierArchive);
            if (carrier == null || !File.Exists(carrier)) return false;
            // Case-insensitive for the same reason as Data: sets that ship
            // `Interface` or `AddOns` in another casing would otherwise gain
            // duplicate folders.
            var interfaceDir = Existing(clientDirectory, "Interface") ?? Path.Combine(clientDirectory, "Interface");
            var addOns = Existing(interfaceDir, "AddOns") ?? Path.Combine(interfaceDir, "AddOns");
            var folder = Existing(addOns, FolderName) ?? Path.Combine(addOns, FolderName);
            // A file with the folder's name makes this false; CreateDirectory then throws
            // IOException, which is logged and returns false.
            if (Directory.Exists(folder)) return true;
            // Also creates Interface and AddOns when they are missing.
            Directory.CreateDirectory(folder);
            log.Information("Created the empty addon folder for the resolution list: {Folder}", folder);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException or System.Security.SecurityException)
        {
            log.Warning("The addon folder for the resolution list could not be created in {Dir} ({Error}); the game starts without it", clientDirectory, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Direct child with the given name: the exact path when it exists,
    /// otherwise the first entry of the parent whose name matches
    /// case-insensitively, or null when there is none or the parent is missing.
    /// </summary>
    private static string? Existing(string parent, string name)
    {
        var exact = Path.Combine(parent, name);
        if (Directory.Exists(exact) || File.Exists(exact)) return exact;
        // Interface may not exist yet; null lets the caller fall back to the combined path.
        if (!Directory.Exists(parent)) return null;
        // Where several names differ only in case, the first entry in enumeration order wins.
        return Directory.EnumerateFileSystemEntries(parent)
            .FirstOrDefault(e => string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase));
    }
}
