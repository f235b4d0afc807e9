/*
 * Drives the launcher's workflow and reports its steps to MainWindow through log, status, progress
 * and button calls. InitializeAsync fetches the folder manifest and the file list through
 * FileVerificationService, creates missing folders and stores the files that need downloading in
 * _filesToDownload. StartRepairAsync depends on running after that, since it downloads exactly
 * that list. During a repair, DownloadFilesAsync and UpdateDownloadStats share the byte counters
 * and start time to compute speed and remaining time. LaunchGameAsync starts the executable, hides
 * the window to the tray while the game runs and restores it when the process exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using WoWLauncher.Models;

namespace WoWLauncher.Services
{
    public class LauncherService
    {
        private readonly MainWindow _mainWindow;
        private readonly LauncherConfig _config;
        private readonly FileVerificationService _verificationService;
        private string _clientPath = string.Empty;
        /// <summary>
        /// Filled by InitializeAsync and consumed by StartRepairAsync; while it is still empty, a
        /// repair reports success without downloading anything.
        /// </summary>
        private List<Models.FileInfo> _filesToDownload = new();
        private DateTime _downloadStartTime;
        /// <summary>
        /// Both counters are reset for each repair. _bytesDownloaded grows only after a file
        /// finishes, while bytes of the file in flight are passed separately to
        /// UpdateDownloadStats.
        /// </summary>
        private long _totalBytesToDownload;
        private long _bytesDownloaded;
        /// <summary>
        /// Count of listed files excluding .log and .bak paths, used as the denominator for
        /// verification progress and the OK summary.
        /// </summary>
        private int _totalFiles;

        public LauncherService(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
            // launcher_config.json junto al exe (p. ej. {"ServerUrl": "http://127.0.0.1:8000"}) cambia los valores por defecto
            string settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher_config.json");
            // A present settings file replaces the defaults object. Newtonsoft.Json constructs a
            // new LauncherConfig and sets only the keys it finds, so omitted properties keep their
            // initializer values.
            _config = File.Exists(settingsPath) ? JsonConvert.DeserializeObject<LauncherConfig>(File.ReadAllText(settingsPath))! : new LauncherConfig();
            _verificationService = new FileVerificationService(_config);
            
            _clientPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _config.ClientFolderName);
        }

        public async Task InitializeAsync()
        {
            try
            {
                _mainWindow.AddLog("Iniciando launcher...");
                _mainWindow.AddLog($"Ruta del cliente: {_clientPath}");
                _mainWindow.UpdateStatus("Verificando cliente", "Conectando al servidor...");

                // Crear carpeta cliente si no existe
                if (!Directory.Exists(_clientPath))
                {
                    Directory.CreateDirectory(_clientPath);
                    _mainWindow.AddLog($"Carpeta del cliente creada: {_clientPath}");
                }
                else
                {
                    _mainWindow.AddLog("Carpeta del cliente encontrada");
                }

                // Descargar manifest
                _mainWindow.UpdateStatus("Verificando archivos", "Descargando lista de carpetas...");
                ManifestData? manifest;
                try
                {
                    // Each download has its own catch, so a network failure shows as a connection
                    // error and ends initialization before reaching the generic handler below.
                    manifest = await _verificationService.DownloadManifestAsync();
                }
                catch (Exception ex)
                {
                    _mainWindow.AddLog($"ERROR: {ex.Message}");
                    _mainWindow.UpdateStatus("Error de conexión", ex.Message);
                    return;
                }

                if (manifest == null)
                {
                    _mainWindow.AddLog("ERROR: El manifest descargado está vacío");
                    _mainWindow.UpdateStatus("Error", "Datos del servidor inválidos");
                    return;
                }

                _mainWindow.AddLog($"Manifest descargado (Fecha: {manifest.fecha_escaneo})");

                // Descargar lista de archivos
                _mainWindow.UpdateStatus("Verificando archivos", "Descargando lista de archivos...");
                FilesData? filesData = null;
                try
                {
                    filesData = await _verificationService.DownloadFilesDataAsync();
                }
                catch (Exception ex)
                {
                    _mainWindow.AddLog($"ERROR: {ex.Message}");
                    _mainWindow.UpdateStatus("Error de conexión", ex.Message);
                    return;
                }

                if (filesData == null)
                {
                    _mainWindow.AddLog("ERROR: La lista de archivos descargada está vacía");
                    _mainWindow.UpdateStatus("Error", "Datos del servidor inválidos");
                    return;
                }

                _mainWindow.AddLog($"Lista de archivos descargada: {filesData.estadisticas.total_archivos} archivos");

                // Filtrar archivos .log y .bak ANTES de contar
                _totalFiles = filesData.archivos.Count(f => 
                    !f.ruta_relativa.EndsWith(".log", StringComparison.OrdinalIgnoreCase) &&
                    !f.ruta_relativa.EndsWith(".bak", StringComparison.OrdinalIgnoreCase));
                
                // The count above skips paths ending in .log or .bak in any letter case, so
                // Logs/Chat.LOG is not counted. _totalFiles feeds only the displayed totals and
                // progress, while the files to fetch come from GetFilesToDownload.
                _mainWindow.AddLog($"Archivos a verificar (sin temporales): {_totalFiles}");

                // Verificar y crear carpetas faltantes
                _mainWindow.UpdateStatus("Verificando estructura", "Creando carpetas necesarias...");
                _mainWindow.AddLog("Verificando estructura de carpetas...");
                _verificationService.VerifyAndCreateFolders(manifest, _clientPath);
                _mainWindow.AddLog("✓ Estructura de carpetas verificada");

                // Verificar archivos
                _mainWindow.UpdateStatus("Verificando integridad", "Comparando archivos locales...");
                _mainWindow.AddLog($"Verificando integridad de {_totalFiles} archivos...");
                // The callback forwards each verification message from the service straight to the
                // window log, and the returned list becomes the repair set.
                _filesToDownload = _verificationService.GetFilesToDownload(filesData, _clientPath, (log) =>
                {
                    _mainWindow.AddLog(log);
                });

                // The OK count is the total minus the pending files, e.g. 100 files with 3 pending
                // logs 97/100.
                _mainWindow.AddLog($"Verificación completada: {_totalFiles - _filesToDownload.Count}/{_totalFiles} archivos OK");

                if (_filesToDownload.Count == 0)
                {
                    _mainWindow.AddLog("✓ Todos los archivos están actualizados");
                    _mainWindow.UpdateStatus("Listo para jugar", "Cliente actualizado correctamente");
                    _mainWindow.UpdateProgress(100, _totalFiles, _totalFiles, "");
                    _mainWindow.EnablePlayButton(true);
                    _mainWindow.EnableRepairButton(false);
                }
                else
                {
                    // Mostrar lista de todos los archivos que necesitan reparación
                    if (_filesToDownload.Count <= 5)
                    {
                        // Up to five pending files are listed by path and byte size; larger sets
                        // are only counted.
                        _mainWindow.AddLog("⚠ Archivos que faltan o están corruptos:");
                        foreach (var file in _filesToDownload)
                        {
                            _mainWindow.AddLog($"  - {file.ruta_relativa} ({file.tamano_bytes} bytes)");
                        }
                        _mainWindow.UpdateStatus("Archivos pendientes", $"{_filesToDownload.Count} archivo(s) necesitan reparación");
                    }
                    else
                    {
                        _mainWindow.AddLog($"⚠ Se encontraron {_filesToDownload.Count} archivos faltantes o corruptos");
                        _mainWindow.UpdateStatus("Reparación necesaria", $"{_filesToDownload.Count} archivos requieren descarga");
                    }
                    // Starting progress reflects files already valid: 100 files with 20 pending
                    // gives (80 / 100.0) * 100 = 80 percent. The double cast keeps integer
                    // division from truncating to 0.
                    _mainWindow.UpdateProgress(((_totalFiles - _filesToDownload.Count) / (double)_totalFiles) * 100, 
                        _totalFiles - _filesToDownload.Count, _totalFiles, "");
                    _mainWindow.EnableRepairButton(true);
                    _mainWindow.EnablePlayButton(false);
                }
            }
            catch (Exception ex)
            {
                _mainWindow.AddLog($"ERROR: {ex.Message}");
                _mainWindow.UpdateStatus("Error", "Ocurrió un error durante la verificación");
            }
        }

        public async Task StartRepairAsync()
        {
            try
            {
                // Disabling the button first keeps a second repair from starting while this one
                // awaits its downloads.
                _mainWindow.EnableRepairButton(false);
                _mainWindow.AddLog($"Iniciando reparación de {_filesToDownload.Count} archivos...");
                
                _totalBytesToDownload = _filesToDownload.Sum(f => f.tamano_bytes);
                _bytesDownloaded = 0;
                _downloadStartTime = DateTime.Now;

                // Failures are turned into an exception so the catch below reports them and
                // re-enables the repair button for another attempt.
                int failed = await DownloadFilesAsync(_filesToDownload, _totalFiles);
                if (failed > 0)
                    throw new Exception($"{failed} archivo(s) no se pudieron descargar");

                _mainWindow.UpdateStatus("Listo para jugar", "Reparación completada exitosamente");
                _mainWindow.UpdateProgress(100, _totalFiles, _totalFiles, "");
                _mainWindow.AddLog("✓ Cliente reparado correctamente");
                _mainWindow.EnablePlayButton(true);
                _mainWindow.EnableRepairButton(false);
            }
            catch (Exception ex)
            {
                _mainWindow.AddLog($"ERROR durante la reparación: {ex.Message}");
                _mainWindow.UpdateStatus("Error", "La reparación falló");
                _mainWindow.EnableRepairButton(true);
            }
        }

        /// <summary>
        /// Downloads files one at a time in list order, logs each outcome and returns how many
        /// failed; a failure does not stop the loop.
        /// </summary>
        private async Task<int> DownloadFilesAsync(List<Models.FileInfo> files, int totalFiles)
        {
            var downloaded = 0;
            var failed = 0;

            foreach (var file in files)
            {
                _mainWindow.UpdateStatus("Descargando archivos", $"Descargando {file.nombre}...");
                // This progress counts completed files in this list, e.g. 2 of 8 done shows 25
                // percent, separately from the byte-based stats.
                _mainWindow.UpdateProgress((downloaded / (double)files.Count) * 100, 
                    downloaded, files.Count, file.ruta_relativa);

                // Progress<T> raises its handler on the synchronization context captured when it
                // is created, and p is treated as a percentage: a 2,000,000-byte file at p = 25
                // reports 500,000 extra bytes.
                var progress = new Progress<double>(p =>
                {
                    UpdateDownloadStats((long)(file.tamano_bytes * p / 100));
                });

                var success = await _verificationService.DownloadFileAsync(file, _clientPath, progress);

                if (success)
                {
                    downloaded++;
                    // Only the listed size is added, and only on success, so a failed file's bytes
                    // still count as remaining in the time estimate.
                    _bytesDownloaded += file.tamano_bytes;
                    _mainWindow.AddLog($"✓ Descargado: {file.ruta_relativa} ({file.tamano_legible})");
                }
                else
                {
                    failed++;
                    _mainWindow.AddLog($"✗ Error descargando: {file.ruta_relativa}");
                }

                // Refreshing with zero extra bytes shows stats for completed files alone before
                // the next file begins.
                UpdateDownloadStats(0);
            }

            if (failed > 0)
            {
                _mainWindow.AddLog($"⚠ Descarga completada con {failed} errores");
            }
            else
            {
                _mainWindow.AddLog($"✓ {downloaded} archivos descargados exitosamente");
            }
            return failed;
        }

        /// <summary>
        /// Computes the average speed since the repair started from completed plus in-flight bytes,
        /// then derives the time left from it. Example: 5,242,880 bytes after 10 s gives 524,288
        /// B/s, shown as 512 KB/s; with 10,485,760 total, 5,242,880 bytes remain, so 10 s are left,
        /// shown as 10s restante, and sizeMB is 5.0. With zero elapsed time or zero speed, both
        /// speed and remaining time stay 0.
        /// </summary>
        private void UpdateDownloadStats(long additionalBytes)
        {
            var elapsed = DateTime.Now - _downloadStartTime;
            var bytesDone = _bytesDownloaded + additionalBytes;
            var speed = elapsed.TotalSeconds > 0 ? bytesDone / elapsed.TotalSeconds : 0;
            var speedKBps = speed / 1024;

            var remainingBytes = _totalBytesToDownload - bytesDone;
            var remainingSeconds = speed > 0 ? remainingBytes / speed : 0;
            var remainingTime = TimeSpan.FromSeconds(remainingSeconds);

            var sizeMB = bytesDone / (1024.0 * 1024.0);
            // Under a minute shows seconds only, under an hour shows minutes and seconds, and
            // longer times show hours and minutes without seconds.
            var timeText = remainingSeconds < 60 
                ? $"{remainingTime.Seconds}s restante"
                : remainingSeconds < 3600
                    ? $"{remainingTime.Minutes}m {remainingTime.Seconds}s restante"
                    : $"{remainingTime.Hours}h {remainingTime.Minutes}m restante";

            _mainWindow.UpdateDownloadInfo(speedKBps, timeText, sizeMB);
        }

        /// <summary>
        /// Runs the client executable from the client folder, keeps the launcher hidden until the
        /// game process exits, and reports a missing executable or a failed start through the log.
        /// </summary>
        public async Task LaunchGameAsync()
        {
            try
            {
                var wowPath = Path.Combine(_clientPath, _config.WowExecutable);
                if (File.Exists(wowPath))
                {
                    _mainWindow.AddLog("Iniciando World of Warcraft...");
                    
                    // WorkingDirectory points the game at the client folder, so relative paths it
                    // opens resolve there.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = wowPath,
                        WorkingDirectory = _clientPath,
                        UseShellExecute = true
                    };

                    using var process = Process.Start(startInfo);
                    
                    if (process != null)
                    {
                        _mainWindow.AddLog("✓ World of Warcraft iniciado");
                        // HideToTray runs as soon as the start is confirmed. WaitForExit runs
                        // inside Task.Run, so the blocking wait does not freeze the window.
                        _mainWindow.AddLog("Launcher oculto en bandeja del sistema. Esperando a que cierre el juego...");
                        
                        // Ocultar launcher inmediatamente
                        _mainWindow.Dispatcher.Invoke(() => _mainWindow.HideToTray());
                        
                        // Esperar a que cierre el juego
                        await Task.Run(() => process.WaitForExit());
                        
                        // Restaurar launcher
                        _mainWindow.Dispatcher.Invoke(() =>
                        {
                            // These window updates run through Dispatcher.Invoke only after
                            // WaitForExit returns, so the launcher reappears once the game has
                            // exited.
                            _mainWindow.ShowFromTray();
                            _mainWindow.AddLog("✓ World of Warcraft cerrado");
                            _mainWindow.AddLog("Launcher restaurado");
                            _mainWindow.UpdateStatus("Listo para jugar", "Puedes volver a iniciar el juego");
                        });
                    }
                    else
                    {
                        _mainWindow.AddLog("ERROR: No se pudo iniciar el proceso del juego");
                    }
                }
                else
                {
                    _mainWindow.AddLog($"ERROR: No se encuentra {_config.WowExecutable}");
                    _mainWindow.UpdateStatus("Error", $"No se encuentra {_config.WowExecutable}");
                }
            }
            catch (Exception ex)
            {
                _mainWindow.AddLog($"ERROR al iniciar el juego: {ex.Message}");
                _mainWindow.UpdateStatus("Error", "No se pudo iniciar el juego");
            }
        }
    }
}
