/*
 * Integration tests that build catalogs with CatalogBuilder, serve them over HTTP or from a
 * folder, and refresh them through UpdaterDal into LiteDB databases. Each test uses fresh
 * directories and a new UpdaterDal, and disposes the update manager the refresh created. The
 * "UserData" collection keeps these tests from running in parallel with others in it. That matters
 * because WithKeyA changes the shared key store file for the length of one body.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CatalogServer;
using JalneLia.DAL;
using JalneLia.DAL.LightDb;
using JalneLia.DAL.Services;
using JalneLia.Models;
using JalneLia.Models.Enums;
using Newtonsoft.Json;
using Xunit;

namespace JalneLia.Tests
{
    /// <summary>
    /// Refreshes through UpdaterDal (LightDbCatalogManager + LiteDbDataAccessLayer) from catalogs the stand-in catalog
    /// server builds. KeyA is in the key store while a test runs; KeyB and KeyC are not.
    /// </summary>
    [Collection("UserData")]
    public class CatalogRefreshTests
    {
        /// <summary>
        /// Fresh keys per run mean entries locked with them cannot be unlocked by keys that other
        /// runs left in the key store.
        /// </summary>
        private static readonly string KeyA = "A-" + Guid.NewGuid(), KeyB = "B-" + Guid.NewGuid(), KeyC = "C-" + Guid.NewGuid();
        private const string CatalogFile = "UpdaterCatalog.json";

        static CatalogRefreshTests()
        {
            // The catalog files and databases go to a folder of their own (the trailing slash keeps the project's
            // backslash names inside it on Linux), not to the machine's or the shared test folder.
            ClrExtensions.SettingsFolder = ClrExtensions.UserSettingsFolder = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "catalogs")).FullName + "/";
        }

        private static string NewDir(string i_Kind) => Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, i_Kind + "-" + Guid.NewGuid().ToString("N"))).FullName;

        private static Task<string> BuildCatalog(string i_Served, string i_Server, DateTime? i_Timestamp = null)
        {
            var source = NewDir("source");
            Directory.CreateDirectory(Path.Combine(source, "installers"));
            File.WriteAllText(Path.Combine(source, "installers", "setup.sh"), "echo viewer");
            var installed = $"\"InstallPath\":{JsonConvert.ToString(AppContext.BaseDirectory)},\"IdentifyingFile\":\"JalneLia.Tests.dll\"";
            // The catalog has these products. Engine.Core is installed and has three downloads.
            // Viewer.App needs Engine.Core [2.0,). Pro is locked by KeyA and Secret by KeyB. Empty
            // has no downloads. Legacy is locked by KeyC and has a registry-key search. In this $$
            // raw string only double braces interpolate.
            File.WriteAllText(Path.Combine(source, "catalog.json"), $$"""
                {"CatalogFile":"{{CatalogFile}}","Products":[
                 {"Name":"Engine","Children":[{"Name":"Engine.Core","Properties":{{{installed}}},"Downloads":[
                  {"RemoteVersion":"2.0","IsaBaseLine":true,"File":"installers/engine.sh","Checksum":"NONE"},
                  {"RemoteVersion":"1.5","Checksum":"NONE"},{"RemoteVersion":"0.9","IsaBaseLine":true,"Checksum":"NONE"}]}]},
                 {"Name":"Viewer","Properties":{"ProductName":"The Viewer"},"Children":[{"Name":"Viewer.App","Properties":{"PrerequisiteRequired":
                  {"Type":"JalneLia.Models.PreReqList, JalneLia.Models","Value":{"Files":[{"Name":"Engine.Core","Version":"[2.0,)"}]} } },
                  "Downloads":[{"RemoteVersion":"3.0","IsaBaseLine":true,"File":"installers/setup.sh"}]}]},
                 {"Name":"Pro","Children":[{"Name":"Pro.Tools","AccessKeys":["{{KeyA}}"],"Downloads":[{"RemoteVersion":"1.0","IsaBaseLine":true}]}]},
                 {"Name":"Secret","Children":[{"Name":"Secret.Tools","AccessKeys":["{{KeyB}}"],"Downloads":[{"RemoteVersion":"1.0","IsaBaseLine":true}]}]},
                 {"Name":"Empty","Children":[{"Name":"Empty.Docs"}]},
                 {"Name":"Legacy","Children":[
                  {"Name":"Legacy.App","AccessKeys":["{{KeyC}}"],"Properties":{"InstallSearchRegistryKey":"HKEY_LOCAL_MACHINE\\SOFTWARE\\Legacy",{{installed}}},
                   "Downloads":[{"RemoteVersion":"1.2","IsaBaseLine":true,"Checksum":"NONE"},{"RemoteVersion":"0.5","IsaBaseLine":true,"Checksum":"NONE"}]},
                  {"Name":"Legacy.Plain","AccessKeys":["{{KeyC}}"],"Downloads":[{"RemoteVersion":"1.0","IsaBaseLine":true}]}]}]}
                """);
            // The optional timestamp ends up in the database file name. 2024-02-02 12:00:00.123
            // gives UpdaterCatalog.20240202120000123.db, as the fallback test relies on.
            return CatalogBuilder.BuildAsync(Path.Combine(source, "catalog.json"), i_Served, i_Server, i_Timestamp);
        }

        private static async Task<T> WithKeyA<T>(Func<Task<T>> i_Body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AccessKeyLocker.KeyStoreFile));
            // Cleanup removes every line equal to a fresh encryption of KeyA, which relies on
            // Encrypt giving the same text for the same key.
            File.AppendAllLines(AccessKeyLocker.KeyStoreFile, new[] { Encryption.Encrypt(KeyA) });
            try
            {
                return await i_Body();
            }
            finally
            {
                File.WriteAllLines(AccessKeyLocker.KeyStoreFile, File.ReadAllLines(AccessKeyLocker.KeyStoreFile).Where(i_X => i_X != Encryption.Encrypt(KeyA)));
            }
        }

        /// <summary>
        /// Refreshes using the key store's own locker; i_Source is a URL, or a folder when offline.
        /// </summary>
        private static Task<AppPackageCatalog> Refresh(UpdaterDal i_Dal, string i_Source, bool i_Offline = false) =>
            i_Dal.InitializeAppPackageCatalog<LiteDbDataAccessLayer>(AccessKeyLocker.AccessKey, i_Source, i_Offline, CatalogFile);

        private static UpdaterDal NewDal() => new UpdaterDal(new LightDbCatalogManager(), new WebConfiguration());

        [Theory]
        [InlineData(false)]
        [InlineData(true)] // an offline folder
        public async Task Refresh_GivesTheUnlockedProductsWithStatesAndUpdates(bool i_Offline)
        {
            var served = NewDir("served");
            // In the offline case server is null, which a using declaration allows, and nothing is
            // disposed.
            using var server = i_Offline ? null : new CatalogHttpServer(served);
            await BuildCatalog(served, i_Offline ? served : server.Url);
            var dal = NewDal();

            var catalog = await WithKeyA(() => Refresh(dal, i_Offline ? served : server.Url, i_Offline));

            Assert.Equal(new[] { "Engine", "Viewer", "Pro" }, catalog.Apps.Select(i_X => i_X.Name)); // Empty has no packages, Secret and Legacy are locked
            Assert.Equal(new[] { "Engine" }, catalog.InstalledApps.Select(i_X => i_X.Name));
            var engine = catalog.Apps[0].Packages.Single();
            Assert.Equal(("Engine.Core", new Version(1, 0, 0, 0), "2.0", ProductStates.UpdateAvailable, "NONE"),
                (engine.Identity, engine.InstalledVersion, engine.DownloadInfo.RemoteVersion, engine.State, engine.DownloadInfo.Checksum));
            // OtherDownloads holds all three downloads in catalog order, including the current
            // one.
            Assert.Equal(new[] { "2.0", "1.5", "0.9" }, engine.OtherDownloads.Select(i_X => i_X.RemoteVersion));
            var viewer = catalog.Apps[1].Packages.Single();
            var installer = Path.Combine(served, "installers", "setup.sh");
            Assert.Equal(("The Viewer", false, "3.0", ProductStates.InstallAvailable), (catalog.Apps[1].ProductName, viewer.IsInstalled, viewer.DownloadInfo.RemoteVersion, viewer.State));
            // Viewer's download gave no checksum, so the builder filled in the installer file's
            // CRC and length.
            Assert.Equal((await CRCService.GetCRCAsync(installer), new FileInfo(installer).Length), (viewer.DownloadInfo.Checksum, viewer.DownloadInfo.RemoteSize));
            Assert.Equal(ProductStates.InstallAvailable, catalog.Apps[2].Packages.Single().State);
            // Online, KeyB unlocks Secret's nodes; offline it yields none, as this equality
            // requires.
            Assert.Equal(i_Offline, !dal.GetAccessibleNodes(KeyB).Any());
            // The prerequisite check runs in the background: Engine.Core 1.0 does not meet Viewer's [2.0,).
            for (var i = 0; i < 100 && !viewer.IsNotSatisfied; i++) await Task.Delay(50);
            // The loop above polls at most 100 × 50 ms, about 5 seconds, before this assertion.
            Assert.True(viewer.IsNotSatisfied);
            dal.CatalogManager.UpdateManger.Dispose();
        }

        /// <summary>
        /// Each row is a bad catalog pointer: an empty file name, an empty server, a server with no
        /// scheme, or a file path that climbs out with ..\ segments.
        /// </summary>
        [Theory]
        [InlineData("", "http://127.0.0.1:1/")]
        [InlineData("UpdaterCatalog.1.db", "")]
        [InlineData("UpdaterCatalog.1.db", "no-scheme")]
        [InlineData("..\\..\\..\\UpdaterCatalog.1.db", "http://127.0.0.1:1/")]
        public async Task Refresh_RefusesABadCatalogFile(string i_File, string i_Server)
        {
            var served = NewDir("served");
            // Writes only a pointer file with File and Server fields, not a built catalog, so
            // refresh must reject it before downloading anything.
            File.WriteAllText(Path.Combine(served, CatalogFile), JsonConvert.SerializeObject(new { File = i_File, Server = i_Server }));
            var dal = NewDal();

            // A rejected pointer makes the refresh return null and leaves no update manager
            // behind.
            Assert.Null(await Refresh(dal, served));
            Assert.Null(dal.CatalogManager.UpdateManger);
        }

        [Fact]
        public async Task Refresh_RemovesOlderDatabasesAndFallsBackToTheNewestLocalOne()
        {
            var served = NewDir("served");
            using var server = new CatalogHttpServer(served);
            var dal = NewDal();
            var manager = (LightDbCatalogManager)dal.CatalogManager;
            // The milliseconds (123) check that the catalog timestamp round-trips to the
            // millisecond.
            var first = new DateTime(2024, 1, 31, 12, 0, 0, 123);
            var unrelated = Path.Combine(TestEnvironment.Root, "catalogs", "unrelated.db"); // beside the catalog's files on Linux
            File.WriteAllText(unrelated, "");

            await BuildCatalog(served, server.Url, first);
            Assert.NotNull(await Refresh(dal, server.Url));
            var firstDb = manager.Catalog.File.ToUserDataFilename();
            Assert.Equal(first, manager.GetCurrentCatalogTimestamp());
            Assert.Equal(first, manager.GetCatalogTimestamp(Catalogs.Stable, ClrExtensions.SettingsFolder + @"\Zentrix\Universal Updater", CatalogFile));

            await BuildCatalog(served, server.Url, first.AddDays(1));
            Assert.NotNull(await Refresh(dal, server.Url));
            var secondDb = manager.Catalog.File.ToUserDataFilename();
            // The second refresh deletes the first database but keeps its own and the unrelated
            // .db file.
            Assert.Equal((false, true, true), (File.Exists(firstDb), File.Exists(secondDb), File.Exists(unrelated)));

            await BuildCatalog(served, server.Url, first.AddDays(2));
            // Removing the served database makes the download fail, so the refresh must fall back
            // to the newest local database, the second one.
            File.Delete(Path.Combine(served, "UpdaterCatalog.20240202120000123.db"));
            var catalog = await Refresh(dal, server.Url);

            // Only Engine and Viewer: this refresh runs without WithKeyA, so Pro stays locked.
            Assert.Equal(new[] { "Engine", "Viewer" }, catalog.Apps.Select(i_X => i_X.Name));
            Assert.True(File.Exists(secondDb));
            dal.CatalogManager.UpdateManger.Dispose();
        }

        [Fact]
        public async Task Updater_ShowsOnlyWhatTheKeysUnlock()
        {
            var served = NewDir("served");
            await BuildCatalog(served, served);
            var dal = NewDal();
            await Refresh(dal, served);
            var updater = (Updater)dal.CatalogManager.UpdateManger;
            // The locker is built from encrypted keys directly and does not read the key store
            // file.
            var lockerA = new AccessKeyLocker(new[] { Encryption.Encrypt(KeyA) });

            // Unlike a refresh, GetAllProducts lists Empty too; a locker without keys hides Pro.
            Assert.Equal(new[] { "Engine", "Viewer", "Pro", "Empty" }, updater.GetAllProducts(lockerA).Select(i_X => i_X.Name));
            Assert.Equal(new[] { "Engine", "Viewer", "Empty" }, updater.GetAllProducts(new AccessKeyLocker(new string[0])).Select(i_X => i_X.Name));
            Assert.Contains("Pro.Tools", updater.GetAllNodes(lockerA).Select(i_X => i_X.Name));
            // Passing KeyB shows Secret.Tools but hides Pro.Tools, although lockerA holds KeyA;
            // the assertions require the explicit key to take the locker's place.
            var withB = updater.GetAllNodes(lockerA, KeyB).Select(i_X => i_X.Name).ToList();
            Assert.Contains("Secret.Tools", withB);
            Assert.DoesNotContain("Pro.Tools", withB);
            Assert.Equal(withB, dal.GetAccessibleNodes(KeyB).Select(i_X => i_X.Name));
            // GetAllNodes() without a locker includes Legacy.App, although KeyC locks it.
            var legacy = updater.GetAllNodes().TraverseNodes(i_X => i_X.Name == "Legacy.App").Single();
            Assert.Same(legacy, updater.FindByGuid(legacy.Guid).Single());
            // Product lookup ignores case ("SECRET" finds Secret) and gives null for an unknown
            // name.
            Assert.Equal(("Secret", null), (updater.GetProduct("SECRET")?.Name, updater.GetProduct("nothing")));
            updater.Dispose();
        }

        [Fact]
        public async Task GetKeyLessUpdates_AddsTheNodesFoundThroughTheRegistryKey()
        {
            var served = NewDir("served");
            await BuildCatalog(served, served);
            var dal = NewDal();
            await Refresh(dal, served);
            var product = new ProductRemote { Name = "Legacy" };

            dal.GetKeyLessUpdates(product);

            var package = Assert.Single(product.Packages); // Legacy.Plain carries no registry key
            Assert.Equal(("Legacy.App", true, "1.2", ProductStates.UpdateAvailable), (package.Identity, package.IsInstalled, package.DownloadInfo.RemoteVersion, package.State));
            Assert.Equal(new[] { "1.2", "0.5" }, package.OtherDownloads.Select(i_X => i_X.RemoteVersion));
            dal.CatalogManager.UpdateManger.Dispose();
        }
    }
}
