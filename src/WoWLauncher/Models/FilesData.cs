/*
 * Plain data classes that Newtonsoft.Json fills from the server's file list: a root object with
 * scan metadata, aggregate statistics and one entry per file. Each property is bound to its
 * snake_case JSON key by JsonProperty. Every string and collection starts non-null, so a key
 * missing from the JSON leaves an empty value instead of null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WoWLauncher.Models
{
    public class FilesData
    {
        [JsonProperty("fecha_escaneo")]
        public string fecha_escaneo { get; set; } = string.Empty;
        
        [JsonProperty("directorio_base")]
        public string directorio_base { get; set; } = string.Empty;
        
        [JsonProperty("estadisticas")]
        public FileStatistics estadisticas { get; set; } = new();
        
        [JsonProperty("archivos")]
        public List<FileInfo> archivos { get; set; } = new();
    }
    
    public class FileStatistics
    {
        [JsonProperty("total_archivos")]
        public int total_archivos { get; set; }
        
        [JsonProperty("tamano_total_bytes")]
        public long tamano_total_bytes { get; set; }
        
        [JsonProperty("tamano_total_legible")]
        public string tamano_total_legible { get; set; } = string.Empty;
        
        [JsonProperty("archivos_por_extension")]
        public Dictionary<string, int> archivos_por_extension { get; set; } = new();
    }
    
    /// <summary>
    /// Shares its name with System.IO.FileInfo, so code that also imports System.IO must write
    /// Models.FileInfo, as LauncherService does.
    /// </summary>
    public class FileInfo
    {
        [JsonProperty("nombre")]
        public string nombre { get; set; } = string.Empty;
        
        [JsonProperty("directorio")]
        public string directorio { get; set; } = string.Empty;
        
        [JsonProperty("ruta_relativa")]
        public string ruta_relativa { get; set; } = string.Empty;
        
        /// <summary>
        /// LauncherService sums this value for the repair total and scales it by a download
        /// percentage, so it has to hold the size in bytes.
        /// </summary>
        [JsonProperty("tamano_bytes")]
        public long tamano_bytes { get; set; }
        
        [JsonProperty("tamano_kb")]
        public double tamano_kb { get; set; }
        
        [JsonProperty("tamano_mb")]
        public double tamano_mb { get; set; }
        
        [JsonProperty("tamano_legible")]
        public string tamano_legible { get; set; } = string.Empty;
        
        [JsonProperty("extension")]
        public string extension { get; set; } = string.Empty;
    }
}
