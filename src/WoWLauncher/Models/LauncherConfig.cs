/*
 * Holds launcher settings with built-in defaults that a JSON file can override, and builds server
 * URLs by joining ServerUrl with a file name or a client-relative path.
 */
namespace WoWLauncher.Models
{
    public class LauncherConfig
    {
        public string ServerUrl { get; set; } = "https://downloads.example/download";
        public string ManifestFileName { get; set; } = "estructura_carpetas.json";
        public string FilesFileName { get; set; } = "archivos_con_peso.json";
        public string ClientFolderName { get; set; } = "cliente_wow";
        public string WowExecutable { get; set; } = "WoW.exe";
        public int MaxConcurrentDownloads { get; set; } = 5;
        public int DownloadTimeoutSeconds { get; set; } = 300;
        
        public string ManifestUrl => $"{ServerUrl}/{ManifestFileName}";
        public string FilesUrl => $"{ServerUrl}/{FilesFileName}";
        
        public string GetFileUrl(string relativePath)
        {
            // Backslashes become forward slashes, so a relative path like sub\a.txt ends the URL
            // as /cliente_wow/sub/a.txt.
            return $"{ServerUrl}/{ClientFolderName}/{relativePath.Replace("\\", "/")}";
        }
    }
}
