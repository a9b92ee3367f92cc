using System.Threading.Tasks;
using JalneLia.DAL;
using JalneLia.DAL.LightDb;
using JalneLia.Models;
using NLog;
using Updater.WPF.Core;

namespace Updater.WPF.Services
{
    /// <summary>
    /// Owns the data layer and the package catalog it last built.
    /// </summary>
    public class UpdateServiceViewModel : ViewModelBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly string _catalogUrl;
        private readonly bool _isOffline;
        private readonly string _catalogFile;

        /// <param name="i_UpdaterDal">The data layer.</param>
        /// <param name="i_CatalogUrl">Where the catalog file is fetched from: the catalog server, or the offline catalog folder.</param>
        /// <param name="i_IsOffline">Whether the catalog comes from the offline folder.</param>
        /// <param name="i_CatalogFile">The catalog file name (App.config CatalogFile).</param>
        public UpdateServiceViewModel(UpdaterDal i_UpdaterDal, string i_CatalogUrl, bool i_IsOffline, string i_CatalogFile)
        {
            UpdaterDal = i_UpdaterDal;
            _catalogUrl = i_CatalogUrl;
            _isOffline = i_IsOffline;
            _catalogFile = i_CatalogFile;
        }

        public UpdaterDal UpdaterDal { get; }

        /// <summary>
        /// The products the access keys open, with their packages; null until a refresh succeeds.
        /// </summary>
        public AppPackageCatalog Catalog
        {
            get => Get<AppPackageCatalog>();
            private set => Set(value);
        }

        /// <summary>
        /// Fetches the catalog and its database again and rebuilds the package catalog from them; a
        /// failed refresh keeps the previous catalog.
        /// </summary>
        public async Task RefreshCatalog()
        {
            var catalog = await UpdaterDal.InitializeAppPackageCatalog<LiteDbDataAccessLayer>(AccessKeyLocker.AccessKey, _catalogUrl, _isOffline, _catalogFile);
            if (catalog == null)
            {
                Logger.Warn($"The catalog could not be refreshed from ({_catalogUrl})");
                return;
            }

            Catalog = catalog;
        }
    }
}
