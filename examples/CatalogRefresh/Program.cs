// Example: refreshes the update catalog the way the updater program does (UpdaterDal with LightDbCatalogManager and
// LiteDbDataAccessLayer) and prints each product's packages with installed version, offered version and state.
// Usage: CatalogRefresh <catalog URL or folder> [access key ...]
// Access keys are added to the user's key store (AccessKeyLocker.KeyStoreFile), as installers add them.
using System;
using System.Threading.Tasks;
using JalneLia.DAL;
using JalneLia.DAL.LightDb;
using JalneLia.Models;

namespace CatalogRefresh
{
    public static class Program
    {
        public static async Task<int> Main(string[] i_Args)
        {
            if (i_Args.Length < 1)
            {
                Console.Error.WriteLine("Usage: CatalogRefresh <catalog URL or folder> [access key ...]");
                return 2;
            }

            for (var i = 1; i < i_Args.Length; i++)
            {
                if (!UU.Extensions.Updater.ContainsKey(i_Args[i]))
                {
                    UU.Extensions.Updater.AddKey(i_Args[i]);
                }
            }

            if (!OperatingSystem.IsWindows())
            {
                // The machine-wide data folder (/usr/share) is not writable for users on Linux: keep the catalog file per user.
                ClrExtensions.SettingsFolder = ClrExtensions.UserSettingsFolder;
            }

            var catalogManager = new LightDbCatalogManager();
            var dal = new UpdaterDal(catalogManager, new WebConfiguration());
            // A folder (or share) is an offline catalog: the machine acts as disconnected.
            var catalog = await dal.InitializeAppPackageCatalog<LiteDbDataAccessLayer>(AccessKeyLocker.AccessKey, i_Args[0], !i_Args[0].IsUrl());
            if (catalog == null)
            {
                Console.Error.WriteLine("The catalog could not be refreshed from " + i_Args[0]);
                return 1;
            }

            Console.WriteLine($"Catalog {catalogManager.Catalog?.File} of {catalogManager.GetCurrentCatalogTimestamp():u}");
            foreach (var product in catalog.Apps)
            {
                Console.WriteLine($"{product.ProductName} ({product.Name}){(catalog.InstalledApps.Contains(product) ? ", installed" : "")}");
                foreach (var package in product.Packages)
                {
                    Console.WriteLine($"  {package.Identity,-20} installed {package.InstalledVersion?.ToString() ?? "-",-10} offered {package.DownloadInfo?.Version?.ToString() ?? "-",-8} {package.State}");
                }
            }

            dal.CatalogManager.UpdateManger?.Dispose();
            return 0;
        }
    }
}
