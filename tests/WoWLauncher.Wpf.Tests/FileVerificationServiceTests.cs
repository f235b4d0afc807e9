using WoWLauncher.Models;
using WoWLauncher.Services;
using Xunit;
using ClientFile = WoWLauncher.Models.FileInfo;

namespace WoWLauncher.Wpf.Tests
{
    /// <summary>
    /// Each test gets a new instance, so _work is a fresh random temp folder per test, while one
    /// StandInServer serves the whole class through IClassFixture.
    /// </summary>
    public class FileVerificationServiceTests : IClassFixture<StandInServer>, IDisposable
    {
        private readonly StandInServer _server;
        private readonly string _work = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _client;
        private readonly FileVerificationService _service;

        public FileVerificationServiceTests(StandInServer server)
        {
            _server = server;
            _client = Path.Combine(_work, "cliente_wow");
            Directory.CreateDirectory(_client);
            _service = new FileVerificationService(new LauncherConfig { ServerUrl = server.Url });
        }

        /// <summary>
        /// Removes the client folder with the rest of the scratch tree after every test.
        /// </summary>
        public void Dispose() => Directory.Delete(_work, recursive: true);

        [Fact]
        public async Task Start_ReadsBothLists_CreatesFolders_AndFindsMissingAndWrongSizeFiles()
        {
            var manifest = await _service.DownloadManifestAsync();
            var filesData = await _service.DownloadFilesDataAsync();
            _service.VerifyAndCreateFolders(manifest, _client);
            File.Copy(Path.Combine(_server.Root, "cliente_wow", "WoW.exe"), Path.Combine(_client, "WoW.exe"));
            // Present but with a size other than the listed one, so it must still be asked for.
            File.WriteAllText(Path.Combine(_client, "Data", "enUS", "realmlist.wtf"), "set realmlist old");

            var toDownload = _service.GetFilesToDownload(filesData, _client);

            // Data's subfolders come as an object {}, enUS's, Logs' and WTF's as an empty array []
            Assert.True(Directory.Exists(Path.Combine(_client, "Data", "enUS")));
            Assert.True(Directory.Exists(Path.Combine(_client, "Logs")));
            Assert.True(Directory.Exists(Path.Combine(_client, "WTF")));
            // the .log and .bak files are listed and absent, yet not asked for
            Assert.Contains(filesData.archivos, f => f.extension == ".log");
            Assert.Contains(filesData.archivos, f => f.extension == ".bak");
            Assert.Equal(new[] { "Data/enUS/realmlist.wtf", "WTF/Config.wtf" }, toDownload.Select(f => f.ruta_relativa));
        }

        [Fact]
        public async Task Repair_DownloadsMissingFilesIntoPlace()
        {
            var filesData = await _service.DownloadFilesDataAsync();

            foreach (var file in _service.GetFilesToDownload(filesData, _client))
                Assert.True(await _service.DownloadFileAsync(file, _client));

            Assert.Empty(_service.GetFilesToDownload(filesData, _client));
            Assert.Equal(File.ReadAllBytes(Path.Combine(_server.Root, "cliente_wow", "Data", "enUS", "realmlist.wtf")),
                File.ReadAllBytes(Path.Combine(_client, "Data", "enUS", "realmlist.wtf")));
        }

        [Fact]
        public async Task Repair_FileTheServerLacksOrSendsShorterThanListed_IsReportedAsFailed()
        {
            var file = new ClientFile { nombre = "patch-4.MPQ", ruta_relativa = "Data/patch-4.MPQ", tamano_bytes = 10 };
            long served = new System.IO.FileInfo(Path.Combine(_server.Root, "cliente_wow", "WTF", "Config.wtf")).Length;
            // Listed 5 bytes longer than the server sends, so a short body must count as a failed
            // download.
            var shorter = new ClientFile { nombre = "Config.wtf", ruta_relativa = "WTF/Config.wtf", tamano_bytes = served + 5 };

            Assert.False(await _service.DownloadFileAsync(file, _client));
            Assert.False(File.Exists(Path.Combine(_client, "Data", "patch-4.MPQ")));
            Assert.False(await _service.DownloadFileAsync(shorter, _client));
        }

        [Fact]
        public async Task Start_UnreachableServer_ReportsConnectionError()
        {
            // FreePort stops its listener before returning, so nothing is expected to answer on
            // this port.
            var service = new FileVerificationService(new LauncherConfig { ServerUrl = $"http://127.0.0.1:{StandInServer.FreePort()}" });

            // Assert.ThrowsAsync<Exception> passes only for exactly Exception, not a subclass of
            // it.
            var ex = await Assert.ThrowsAsync<Exception>(service.DownloadManifestAsync);

            Assert.StartsWith("Error de conexión", ex.Message);
        }

        [Fact]
        public async Task PathsOutsideTheClientFolder_AreNeitherCreatedNorDownloaded()
        {
            var outside = new ClientFile { nombre = "x.dll", ruta_relativa = "../x.dll", tamano_bytes = 1 };
            // "../fuera" resolves to a sibling of the client folder inside _work, which the
            // asserts below check.
            var manifest = new ManifestData { estructura = { ["fuera"] = new FolderStructure { ruta_relativa = "../fuera" } } };

            _service.VerifyAndCreateFolders(manifest, _client);

            Assert.False(Directory.Exists(Path.Combine(_work, "fuera")));
            Assert.Empty(_service.GetFilesToDownload(new FilesData { archivos = { outside } }, _client));
            Assert.False(await _service.DownloadFileAsync(outside, _client));
            Assert.False(File.Exists(Path.Combine(_work, "x.dll")));
        }
    }
}
