/*
 * Checks a game client folder against JSON listings fetched from a server and repairs it. The
 * manifest's folder tree is created under the client path by VerifyAndCreateFolders. The file list
 * is filtered and compared by existence and byte size in GetFilesToDownload, and each resulting
 * entry is fetched with DownloadFileAsync, which streams to disk and rechecks the size. All
 * network calls share one HttpClient whose timeout comes from the configuration. Every
 * server-supplied path goes through IsWithinBase and is skipped or rejected when it resolves
 * outside the client folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using WoWLauncher.Models;

namespace WoWLauncher.Services
{
    public class FileVerificationService
    {
        private readonly LauncherConfig _config;
        /// <summary>
        /// One client reused for the manifest, the file list and every download, with the
        /// configured timeout in seconds.
        /// </summary>
        private readonly HttpClient _httpClient;

        public FileVerificationService(LauncherConfig config)
        {
            _config = config;
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(_config.DownloadTimeoutSeconds);
        }

        /// <summary>
        /// Null values and JSON members without a matching property are ignored instead of failing
        /// the parse. Every failure is rethrown as a plain Exception whose Spanish message names
        /// the cause and URL, with the original kept as InnerException. HttpClient timeouts surface
        /// as TaskCanceledException, which is why that case gets its own message.
        /// </summary>
        public async Task<ManifestData> DownloadManifestAsync()
        {
            try
            {
                string json = await _httpClient.GetStringAsync(_config.ManifestUrl);
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    MissingMemberHandling = MissingMemberHandling.Ignore
                };
                return JsonConvert.DeserializeObject<ManifestData>(json, settings);
            }
            catch (HttpRequestException httpEx)
            {
                throw new Exception($"Error de conexión al descargar manifest desde {_config.ManifestUrl}: {httpEx.Message}", httpEx);
            }
            catch (TaskCanceledException timeoutEx)
            {
                throw new Exception($"Timeout al conectar con {_config.ManifestUrl}", timeoutEx);
            }
            catch (JsonException jsonEx)
            {
                throw new Exception($"Error al procesar el JSON del manifest: {jsonEx.Message}", jsonEx);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error descargando manifest: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Same wrapping as the manifest download but with default serializer settings; JSON errors
        /// fall through to the general catch and get its generic message.
        /// </summary>
        public async Task<FilesData> DownloadFilesDataAsync()
        {
            try
            {
                string json = await _httpClient.GetStringAsync(_config.FilesUrl);
                return JsonConvert.DeserializeObject<FilesData>(json);
            }
            catch (HttpRequestException httpEx)
            {
                throw new Exception($"Error de conexión al descargar archivos desde {_config.FilesUrl}: {httpEx.Message}", httpEx);
            }
            catch (TaskCanceledException timeoutEx)
            {
                throw new Exception($"Timeout al conectar con {_config.FilesUrl}", timeoutEx);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error descargando lista de archivos: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Returns without doing anything when the manifest has no structure map; otherwise walks
        /// each top-level folder.
        /// </summary>
        public void VerifyAndCreateFolders(ManifestData manifest, string clientPath)
        {
            if (manifest.estructura == null)
                return;

            foreach (var folder in manifest.estructura.Values)
            {
                CreateFoldersRecursive(folder, clientPath);
            }
        }

        /// <summary>
        /// Each folder's ruta_relativa, including every subfolder's, is combined with the client
        /// root passed down unchanged rather than with its parent's path, so each entry must hold
        /// its full path from the root. A folder that resolves outside the root is skipped, but its
        /// subfolders are still visited and checked one by one.
        /// </summary>
        private void CreateFoldersRecursive(FolderStructure folder, string basePath)
        {
            string folderPath = Path.Combine(basePath, folder.ruta_relativa);
            if (!IsWithinBase(basePath, folderPath))
            {
                Console.WriteLine($"Carpeta fuera del cliente omitida: {folder.ruta_relativa}");
            }
            else if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
                Console.WriteLine($"Carpeta creada: {folder.ruta_relativa}");
            }

            if (folder.subcarpetas != null)
            {
                foreach (var subfolder in folder.subcarpetas.Values)
                {
                    CreateFoldersRecursive(subfolder, basePath);
                }
            }
        }

        /// <summary>
        /// Builds the repair list by checking each listed file on disk: files that are missing, or
        /// whose length differs from tamano_bytes, are queued. Content is not hashed, so a file of
        /// the right size counts as OK whatever it contains. Files ending in .log or .bak (any
        /// case) are skipped. logCallback may be null, in which case nothing is reported.
        /// </summary>
        public List<Models.FileInfo> GetFilesToDownload(FilesData filesData, string clientPath, Action<string> logCallback = null)
        {
            var filesToDownload = new List<Models.FileInfo>();
            
            // NO filtrar por tipo - verificar TODOS los archivos excepto .log y .bak
            var filesToVerify = filesData.archivos
                .Where(f => 
                    !f.ruta_relativa.EndsWith(".log", StringComparison.OrdinalIgnoreCase) &&
                    !f.ruta_relativa.EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
                .ToList();
            
            logCallback?.Invoke($"=== INICIANDO VERIFICACIÓN COMPLETA ===");
            logCallback?.Invoke($"Total de archivos en JSON: {filesData.archivos.Count}");
            logCallback?.Invoke($"Archivos a verificar (sin .log/.bak): {filesToVerify.Count}");
            logCallback?.Invoke($"Ruta base del cliente: {clientPath}");
            logCallback?.Invoke($"=== VERIFICANDO CADA ARCHIVO ===");
            
            int checkedCount = 0;
            foreach (var file in filesToVerify)
            {
                checkedCount++;
                // Normalizar la ruta: el manifest usa forward slashes, convertir al separador local
                string localRelativePath = file.ruta_relativa.Replace('/', Path.DirectorySeparatorChar);
                string localPath = Path.Combine(clientPath, localRelativePath);
                
                // Entries resolving outside the client folder are skipped without being queued,
                // yet are still counted in checkedCount, so they fall into the "Archivos OK" total
                // below.
                if (!IsWithinBase(clientPath, localPath))
                {
                    logCallback?.Invoke($"[{checkedCount}/{filesToVerify.Count}] Ruta fuera del cliente omitida: {file.ruta_relativa}");
                    continue;
                }

                if (!File.Exists(localPath))
                {
                    logCallback?.Invoke($"[{checkedCount}/{filesToVerify.Count}] ❌ FALTA: {file.ruta_relativa}");
                    filesToDownload.Add(file);
                    continue;
                }

                System.IO.FileInfo fileInfo = new System.IO.FileInfo(localPath);
                if (fileInfo.Length != file.tamano_bytes)
                {
                    logCallback?.Invoke($"[{checkedCount}/{filesToVerify.Count}] ⚠️ TAMAÑO INCORRECTO: {file.ruta_relativa}");
                    logCallback?.Invoke($"    Esperado: {file.tamano_bytes} bytes, Real: {fileInfo.Length} bytes");
                    filesToDownload.Add(file);
                }
                else
                {
                    // Log cada 50 archivos para no saturar
                    if (checkedCount % 50 == 0)
                    {
                        // Progress lines appear only for passing files whose running count is a
                        // multiple of 50 (files 50, 100, ...); a mismatch at such a count prints
                        // its own message instead.
                        logCallback?.Invoke($"[{checkedCount}/{filesToVerify.Count}] Verificando...");
                    }
                }
            }

            logCallback?.Invoke($"=== VERIFICACIÓN COMPLETADA ===");
            logCallback?.Invoke($"Total verificados: {checkedCount}");
            // The OK count is derived as checked minus queued; e.g. 200 checked with 3 queued
            // reports 197.
            logCallback?.Invoke($"Archivos OK: {checkedCount - filesToDownload.Count}");
            logCallback?.Invoke($"Archivos que necesitan reparación: {filesToDownload.Count}");
            
            return filesToDownload;
        }

        /// <summary>
        /// Downloads one entry and returns whether exactly tamano_bytes bytes ended up on disk. Any
        /// exception is caught, written to the console and turned into false, so callers only see
        /// the boolean. This covers the InvalidOperationException for an out-of-folder path, a
        /// non-success HTTP status and I/O errors.
        /// </summary>
        public async Task<bool> DownloadFileAsync(Models.FileInfo fileInfo, string clientPath, IProgress<double>? progress = null)
        {
            try
            {
                // Normalizar la ruta: el manifest usa forward slashes, convertir al separador local
                string localRelativePath = fileInfo.ruta_relativa.Replace('/', Path.DirectorySeparatorChar);
                string localPath = Path.Combine(clientPath, localRelativePath);
                if (!IsWithinBase(clientPath, localPath))
                {
                    throw new InvalidOperationException($"Ruta fuera de la carpeta del cliente: {fileInfo.ruta_relativa}");
                }
                // The URL is built from the original slash-separated path, not the local one.
                string url = _config.GetFileUrl(fileInfo.ruta_relativa);

                // LOG: Mostrar qué se está descargando
                Console.WriteLine($"[DESCARGA] Iniciando descarga:");
                Console.WriteLine($"  Archivo: {fileInfo.nombre}");
                Console.WriteLine($"  Ruta relativa: {fileInfo.ruta_relativa}");
                Console.WriteLine($"  URL: {url}");
                Console.WriteLine($"  Destino: {localPath}");
                Console.WriteLine($"  Tamaño esperado: {fileInfo.tamano_bytes} bytes");

                // Parent folders are created on demand, so a download works even when
                // VerifyAndCreateFolders has not run.
                string dir = Path.GetDirectoryName(localPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                    Console.WriteLine($"  Directorio creado: {dir}");
                }

                // ResponseHeadersRead returns once the headers arrive, so the body can be streamed
                // in 8 KB chunks instead of being buffered whole in memory.
                using (var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    
                    // A missing Content-Length becomes 0, which turns off the progress reports
                    // below rather than dividing by zero.
                    long totalBytes = response.Content.Headers.ContentLength ?? 0;
                    Console.WriteLine($"  Tamaño del servidor: {totalBytes} bytes");

                    // FileMode.Create truncates any existing file, so a partial or wrong-size copy
                    // is overwritten from the start.
                    await using (var contentStream = await response.Content.ReadAsStreamAsync())
                    await using (var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[8192];
                        long totalBytesRead = 0;
                        int bytesRead;

                        while ((bytesRead = await contentStream.ReadAsync(buffer)) > 0)
                        {
                            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                            totalBytesRead += bytesRead;
                            
                            if (totalBytes > 0)
                            {
                                // Progress is a 0 to 100 percentage of the server-reported length,
                                // e.g. 4096 of 16384 bytes reports 25.
                                double percent = (double)totalBytesRead / totalBytes * 100;
                                progress?.Report(percent);
                            }
                        }

                        Console.WriteLine($"  ✓ Descarga completada: {totalBytesRead} bytes escritos");
                        
                        // Verificar tamaño
                        await fileStream.FlushAsync();
                        // The stream is flushed first so the length read from disk includes bytes
                        // still held in the FileStream buffer; a size mismatch returns false but
                        // leaves the written file in place.
                        var finalSize = new System.IO.FileInfo(localPath).Length;
                        Console.WriteLine($"  Tamaño final del archivo: {finalSize} bytes");
                        
                        if (finalSize != fileInfo.tamano_bytes)
                        {
                            Console.WriteLine($"  ⚠️ ADVERTENCIA: Tamaño no coincide! Esperado: {fileInfo.tamano_bytes}, Real: {finalSize}");
                            return false;
                        }

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Error descargando {fileInfo.nombre}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form, which collapses ".." segments, then adds a
        /// trailing separator to each before a case-insensitive prefix test. The separator keeps a
        /// sibling such as C:\GameX from matching base C:\Game, and lets the base folder itself
        /// pass. For example, base C:\Game with path C:\Game\..\x resolves to C:\x\ and fails. An
        /// empty base stands for the current directory.
        /// </summary>
        private static bool IsWithinBase(string basePath, string path)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            if (!Path.EndsInDirectorySeparator(baseFull))
                baseFull += Path.DirectorySeparatorChar;
            string target = Path.GetFullPath(path);
            if (!Path.EndsInDirectorySeparator(target))
                target += Path.DirectorySeparatorChar;
            return target.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hashes the whole file and returns lowercase hex without dashes, 32 characters for the
        /// 16-byte digest; any error, such as a missing or locked file, yields an empty string
        /// instead of an exception.
        /// </summary>
        public string CalculateMD5(string filePath)
        {
            try
            {
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(filePath))
                {
                    byte[] hash = md5.ComputeHash(stream);
                    return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
