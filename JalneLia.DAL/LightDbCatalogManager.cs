/*
 * Downloads a catalog file naming where the current update database lives, then passes that
 * location to an Updater, which fetches and holds the database. Initialize copies the catalog
 * through IoService and checks that it names a file and an absolute server URI; only then does it
 * record the catalog path that GetCurrentCatalogTimestamp reads. If the Updater ends up without a
 * database, the newest local .db file in the updates folder is loaded instead; otherwise
 * DeleteAllFiles runs on that folder's .db files with the catalog's file name. Timestamps come
 * from the middle segment of a three-part catalog file name.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using JalneLia.DAL.Helpers;
using JalneLia.DAL.Interfaces;
using JalneLia.DAL.Models;
using JalneLia.DAL.Services;
using JalneLia.Models;
using JalneLia.Models.Enums;
using JalneLia.Models.Interfaces;
using NLog;

namespace JalneLia.DAL
{
    public class LightDbCatalogManager : ICatalogManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public ICatalogSettings Catalog { get; set; }
        public IUpdater UpdateManger { get; set; }
        /// <summary>
        /// Set only after a catalog has been downloaded and validated; until then
        /// GetCurrentCatalogTimestamp passes null and ExtractTimestamp throws.
        /// </summary>
        private string _currentLocalCatalogFilename { get; set; }

        public DateTime? GetCurrentCatalogTimestamp()
        {
            return ExtractTimestamp(_currentLocalCatalogFilename);
        }

        /// <summary>
        /// The parts are joined with a backslash only after the server path, so the label and name
        /// run together, e.g. "&lt;path&gt;\&lt;label&gt;UpdaterCatalog".
        /// </summary>
        public DateTime? GetCatalogTimestamp(Catalogs i_Catalog, string i_ServerPath, string i_CatalogName = "UpdaterCatalog")
        {
            var filename = i_ServerPath + @"\" + i_Catalog.ToCatalogLabel() + i_CatalogName;
            return ExtractTimestamp(filename);
        }

        /// <summary>
        /// Expects names like name.&lt;17 digits&gt;.ext, year to milliseconds between the first
        /// and second dots. A name with any other number of dot-separated parts returns null, while
        /// a missing file, a missing name or a bad date throws, wrapped in a generic Exception.
        /// </summary>
        private DateTime? ExtractTimestamp(string i_CatalogFilename)
        {
            try
            {
                if (!File.Exists(i_CatalogFilename))
                {
                    throw new Exception($"Catalog file ({i_CatalogFilename}) missing or does not exist!");
                }

                var catalogSettings = JsonService.Deserialize<DefaultCatalogSettings>(i_CatalogFilename);
                var nameParts = catalogSettings.File.Split(".".ToCharArray());
                if (nameParts.Length == 3)
                {
                    return DateTime.ParseExact(nameParts[1], "yyyyMMddHHmmssfff", null);
                }

                //don't throw an exception. In some case an empty local catalog file exists for cold restarts
            }
            catch (Exception e)
            {
                throw new Exception("Error trying to parse the dateTime of last database file downloaded", e);
            }

            return null;
        }

        /// <summary>
        /// Any previous Updater is disposed first, so after a failed catalog copy UpdateManger
        /// stays null and Catalog keeps its earlier value. Validation failures are logged and
        /// rethrown.
        /// </summary>
        public async Task Initialize<TDatabasetype>(HttpService i_HttpService, IRemoteFile i_CatalogLocationFile) where TDatabasetype : IUpdaterDatabase, new()
        {
            UpdateManger?.Dispose();
            UpdateManger = null;

            var io = new IoService(i_HttpService);
            Logger.Debug($"  Downloading ({i_CatalogLocationFile.Server.Server}/{i_CatalogLocationFile.File}) => {i_CatalogLocationFile.LocalLocation}");
            var copySucceeded = await io.Copy(i_CatalogLocationFile);
            if (!copySucceeded)
            {
                Logger.Error($"  Error downloading {i_CatalogLocationFile.File}");
                return;
            }

            try
            {
                Catalog = JsonService.Deserialize<DefaultCatalogSettings>(i_CatalogLocationFile);
                if (Catalog.File.IsNullOrEmpty())
                {
                    throw new Exception("Json file does not represent a json file. Most likely hitting corporate firewall.");
                }

                if (Catalog.Server.IsNullOrEmpty() || !Uri.TryCreate(Catalog.Server, UriKind.Absolute, out _))
                {
                    throw new Exception($"Catalog server value is not a valid URI: '{Catalog.Server}'. Expected a URL with scheme (e.g., https://...)");
                }

                // Checks the catalog's file name, once turned into a user-data path, against the
                // folder that holds updates.db before it is used as the database's local location.
                PathValidator.ValidatePathWithinDirectory(Catalog.File.ToUserDataFilename(), Path.GetDirectoryName("updates.db".ToUserDataFilename()));
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Corrupt or missing catalog file ({i_CatalogLocationFile.LocalLocation}).");
                throw;
            }

            Logger.Trace($"  Deserialized ({i_CatalogLocationFile.LocalLocation})");
            _currentLocalCatalogFilename = i_CatalogLocationFile.LocalLocation;
            UpdateManger = new Updater();
            await UpdateManger.Initialize<TDatabasetype>(i_HttpService, new DefaultRemoteFile
            {
                Server = new DefaultRemoteServer
                {
                    Server = Catalog.Server,
                    Username = Catalog.Username,
                    Password = Catalog.Password,
                    Port = Catalog.Port,
                },
                File = Catalog.File,
                LocalLocation = Catalog.File.ToUserDataFilename(),
                Query = Catalog.Query,
            });

            var error = false;
            // A null Database after initialization is treated as a failed download: the newest .db
            // by write time in the updates folder is opened through a fresh Updater, and error is
            // set so the cleanup below is skipped.
            if (UpdateManger.Database == null)
            {
                var databaseFolder = Path.GetDirectoryName("updates.db".ToUserDataFilename());

                if (Directory.Exists(databaseFolder))
                {
                    var newestDbFile = new DirectoryInfo(databaseFolder)
                        .GetFiles("*.db")
                        .OrderByDescending(f => f.LastWriteTime)
                        .FirstOrDefault();
                    if (newestDbFile != null)
                    {
                        Logger.Warn($"  Download failed, falling back to existing local database: {newestDbFile.Name}");
                        UpdateManger.Dispose();
                        UpdateManger = new Updater();
                        UpdateManger.Database = new TDatabasetype();
                        UpdateManger.Database.Initialize(new DefaultRemoteFile { File = newestDbFile.Name, LocalLocation = newestDbFile.FullName });
                        error = true;
                    }
                }
            }

            // Runs only when the database came from the catalog download; with no database and no
            // local fallback nothing is deleted.
            if (UpdateManger.Database != null && !error)
            {
                var path = Path.GetDirectoryName("updates.db".ToUserDataFilename());
                new DirectoryInfo(path).DeleteAllFiles("*.db", Catalog.File);
            }
        }
    }
}
