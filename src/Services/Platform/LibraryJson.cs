using System.Text.Json.Serialization;

namespace WowLauncher.Services.Platform
{
    /// <summary>
    /// Source-generated JSON serializer for the Library marker and handoff
    /// documents. No reflection serializer is used for them.
    /// </summary>
    [JsonSerializable(typeof(LibraryMarker))]
    [JsonSerializable(typeof(LibraryHandoff))]
    [JsonSourceGenerationOptions(WriteIndented = true)]
    internal sealed partial class LibraryJson : JsonSerializerContext
    {
    }
}
