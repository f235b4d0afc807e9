/*
 * Describes the server's folder tree: a root with scan metadata maps names to FolderStructure
 * nodes, and each node nests its children in the same dictionary shape. An empty child set can
 * arrive as [] instead of {}, so subcarpetas is read and written through SubcarpetasConverter. The
 * converter turns any array into an empty dictionary and writes an empty or null dictionary back
 * as [].
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WoWLauncher.Models
{
    public class ManifestData
    {
        [JsonProperty("fecha_escaneo")]
        public string fecha_escaneo { get; set; } = string.Empty;
        
        [JsonProperty("directorio_base")]
        public string directorio_base { get; set; } = string.Empty;
        
        [JsonProperty("estructura")]
        public Dictionary<string, FolderStructure> estructura { get; set; } = new();
    }
    
    public class FolderStructure
    {
        [JsonProperty("nivel")]
        public int nivel { get; set; }
        
        [JsonProperty("nombre")]
        public string nombre { get; set; } = string.Empty;
        
        [JsonProperty("ruta_relativa")]
        public string ruta_relativa { get; set; } = string.Empty;
        
        [JsonProperty("subcarpetas")]
        [JsonConverter(typeof(SubcarpetasConverter))]
        public Dictionary<string, FolderStructure> subcarpetas { get; set; } = new();
    }

    public class SubcarpetasConverter : JsonConverter<Dictionary<string, FolderStructure>>
    {
        public override Dictionary<string, FolderStructure>? ReadJson(
            JsonReader reader,
            Type objectType,
            Dictionary<string, FolderStructure>? existingValue,
            bool hasExistingValue,
            JsonSerializer serializer)
        {
            // Loading the whole token first lets the method branch on its JSON type before binding
            // anything; existingValue is not used.
            var token = JToken.Load(reader);

            // Si es un array vacío [], devolver diccionario vacío
            if (token.Type == JTokenType.Array)
            {
                // Any array, empty or not, yields an empty dictionary, and its elements are
                // discarded.
                return new Dictionary<string, FolderStructure>();
            }

            // Si es un objeto {}, deserializar normalmente
            if (token.Type == JTokenType.Object)
            {
                // Passing the serializer keeps the property's converter attribute in effect for
                // nested nodes, so every level of subcarpetas is read through this method
                // recursively.
                return token.ToObject<Dictionary<string, FolderStructure>>(serializer) 
                    ?? new Dictionary<string, FolderStructure>();
            }

            // Si es null o cualquier otra cosa, devolver diccionario vacío
            return new Dictionary<string, FolderStructure>();
        }

        public override void WriteJson(
            JsonWriter writer,
            Dictionary<string, FolderStructure>? value,
            JsonSerializer serializer)
        {
            // Null and empty both serialize as [], mirroring ReadJson so that a round trip keeps
            // the array form.
            if (value == null || value.Count == 0)
            {
                writer.WriteStartArray();
                writer.WriteEndArray();
            }
            else
            {
                serializer.Serialize(writer, value);
            }
        }
    }
}
