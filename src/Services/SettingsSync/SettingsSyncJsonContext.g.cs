#nullable enable

namespace WowLauncher.Services.SettingsSync
{
    using global::System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UseStringEnumConverter = true)]
    [JsonSerializable(typeof(SyncCapabilitiesDto))]
    [JsonSerializable(typeof(SyncDocumentListDto))]
    [JsonSerializable(typeof(SyncRevisionDto))]
    [JsonSerializable(typeof(SyncRevisionListDto))]
    [JsonSerializable(typeof(SyncRestoreRequestDto))]
    [JsonSerializable(typeof(SyncConflictDto))]
    [JsonSerializable(typeof(SyncDocumentHeadDto))]
    [JsonSerializable(typeof(PendingSyncFile))]
    internal partial class SettingsSyncJsonContext
        : JsonSerializerContext
    {
    }
}
