using System;
using System.Threading.Tasks;
using JalneLia.Models;
using JalneLia.Models.Interfaces;

namespace JalneLia.DAL.Interfaces
{
    /// <summary>
    /// The updater's jobs: refresh the catalog, download, install and uninstall packages.
    /// </summary>
    public interface IUpdaterDal
    {
        ICatalogManager CatalogManager { get; }

        Task<AppPackageCatalog> InitializeAppPackageCatalog<TDatabaseType>(AccessKeyLocker i_AccessKeys, string i_UpdateCatalogUrl, bool i_IsOffline, string i_CatalogFile = null)
            where TDatabaseType : IUpdaterDatabase, new();

        Task DownloadUpdate(AppPackage i_Package, Action<bool> i_BusyAction, string i_OptionalTargetFilename, ProductStates i_CompletionState = ProductStates.Current);

        Task DownloadCancelUpdate(AppPackage i_Package);

        Task InstallUpdate(AppPackage i_Package, Func<Task> i_UninstallCommand, IProcessTerminateWindow i_ProcessTerminateWindow);

        Task UninstallPackage(AppPackage i_Package, string i_UninstallCommand, bool i_CleanCacheFolder = true, Action i_PostUninstallAction = null);
    }
}
