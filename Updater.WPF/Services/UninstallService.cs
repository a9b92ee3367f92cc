/*
 * Resolves and clears the uninstall command for a package's installed version. The catalog's
 * download info for that version takes priority, and the command saved in the "UninstallCommands"
 * settings section is the fallback. InstallService calls this before a downgrade and removes the
 * saved entry once the uninstall has run.
 */
using NLog;
using System;
using System.Linq;
using Cannoli.UniversalSettings;
using JalneLia.Models;
using Updater.WPF.Utilities;

namespace Updater.WPF.Services
{
    public class UninstallService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly UpdateServiceViewModel _updateService;

        public UninstallService(UpdateServiceViewModel i_UpdateService)
        {
            _updateService = i_UpdateService;
        }

        public string? GetUninstallCommand(AppPackage i_Package)
        {
            try
            {
                // A guid no longer in the catalog gives no node, so the command saved at install time is used.
                var node = _updateService.UpdaterDal.CatalogManager.UpdateManger.FindByGuid(i_Package.DownloadInfo.ParentGuid).FirstOrDefault();

                var installedVersion =
                    node?.MetaData.DownloadInfos.FirstOrDefault(
                        i_X => i_X.Version == i_Package.InstalledVersion);

                // The saved entry defaults to an empty string and is also used when a node exists
                // but lists no matching version; null is returned only after an exception.
                return installedVersion != null ? installedVersion.LocalUninstallCommand :
                    Settings.Get("UninstallCommands", i_Package.ToSettingsKey(i_Package.InstalledVersion), string.Empty);
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Could not resolve uninstall command for ({i_Package})");
            }

            return null;
        }

        public void RemoveUninstallCommand(AppPackage i_Package)
        {
            Settings.Remove("UninstallCommands", i_Package.ToSettingsKey(i_Package.InstalledVersion));
            Settings.Save();
        }
    }
}
