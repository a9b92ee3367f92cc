/*
 * Holds the updater's application-wide settings as bindable properties and writes most of them to
 * the Settings store as soon as they change. Persisting setters call Set first and only store,
 * save and run side effects when it reports a change; in most setters a failed save is logged
 * rather than thrown. The constructor restores the tray, install, toast and offline-folder values.
 * Load later restores the download cache, edit mode, catalog and update frequency, clearing any
 * saved folder path that no longer passes validation.
 */
using Cannoli.UniversalSettings;
using JalneLia.DAL.Helpers;
using JalneLia.Models;
using JalneLia.Models.Enums;
using NLog;
using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.IO;
using Updater.WPF.Core;

namespace Updater.WPF.Services
{
    public class GlobalSettings : ViewModelBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Backing field written directly, so the setter can validate before anything changes; its
        /// value is mirrored into ClrExtensions.DownloadCacheLocation.
        /// </summary>
        private string _downloadCacheLocation;

        public bool RunInSystemTray
        {
            get { return Get<bool>(); }
            set
            {
                if (Set(value))
                {
                    Settings.Set(() => this.RunInSystemTray);

                    try
                    {
                        Settings.Save();
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Could not save settings after setting property");
                    }
                    // Application.Current is null when no WPF application object exists, so the
                    // tray is only touched inside one; true shows the tray for the current App,
                    // false disposes it.
                    if (System.Windows.Application.Current != null)
                    {
                        if (this.RunInSystemTray)
                        {
                            SystemTrayService.ShowSystemTray(System.Windows.Application.Current as App);
                        }
                        else
                        {
                            SystemTrayService.DisposeSystemTray();
                        }
                    }
                }
            }
        }

        public bool AllowInstalls
        {
            get { return Get<bool>(); }
            set
            {
                if (!Set(value))
                    return;

                Settings.Set(() => this.AllowInstalls);

                try
                {
                    Settings.Save();
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Could not save settings after setting property");
                }
            }
        }

        /// <summary>
        /// ProxyConfiguration, EditMode, IsAvailableRings and IsOffline only raise change
        /// notifications; nothing in this class persists them.
        /// </summary>
        public WebConfiguration ProxyConfiguration
        {
            get { return Get<WebConfiguration>(); }
            set { Set(value); }
        }

        public bool ShowToast
        {
            get { return Get<bool>(); }
            set
            {
                if (!Set(value))
                    return;

                Settings.Set(() => this.ShowToast);

                try
                {
                    Settings.Save();
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Could not save settings after setting property");
                }
            }
        }

        public bool EditMode
        {
            get { return Get<bool>(); }
            set { Set(value); }
        }

        public Catalogs SelectedCatalog
        {
            get => Get<Catalogs>();
            set
            {
                if (Set(value))
                {
                    // Stored under the literal key "Catalog", which Load reads back with Default
                    // as fallback.
                    Settings.Set<Catalogs>("Catalog", value);

                    try
                    {
                        Settings.Save();
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Could not save settings after setting property");
                    }

                    // Rings are available outside edit mode or on the default catalog; for
                    // example, EditMode true with a non-default catalog gives false. This is
                    // recomputed only when the catalog changes, so EditMode must already be set,
                    // as Load does.
                    IsAvailableRings = EditMode == false || SelectedCatalog == Catalogs.Default;
                }
            }
        }

        public UpdateFrequency SelectedFrequency
        {
            get => Get<UpdateFrequency>();
            set
            {
                if (Set(value))
                {
                    // The ring is saved as text; Load reads it back with the stable ring as
                    // default and turns it into a frequency with UpdateFrequency.FromInt.
                    Settings.Set("UpdateFrequency", value.Ring.ToString());

                    try
                    {
                        Settings.Save();
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Could not save settings after setting property");
                    }
                }
            }
        }
        public bool IsAvailableRings
        {
            get => Get<bool>();
            set => Set(value);
        }

        public string DownloadCacheLocation
        {
            get => _downloadCacheLocation;
            set
            {
                // Null or empty is accepted and clears the location; any other value must pass
                // ClrExtensions.IsValidDirectoryPath.
                if (!string.IsNullOrEmpty(value) && !IsValidDirectoryPath(value))
                {
                    Logger.Warn($"Invalid Download Cache Location path rejected: '{value}'");
                    // Notifying even on rejection makes bindings re-read the unchanged field, so
                    // the view drops the rejected text.
                    RaisePropertyChanged(nameof(DownloadCacheLocation));
                    return;
                }

                _downloadCacheLocation = value;
                // Mirrored into ClrExtensions, which is where Load later reads the saved location
                // from.
                ClrExtensions.DownloadCacheLocation = value;
                Settings.Set(() => this.DownloadCacheLocation);
                // Unlike the boolean and selection setters, this save is not wrapped, so a save
                // error propagates after the field has already changed.
                Settings.Save();
                RaisePropertyChanged(nameof(DownloadCacheLocation));
            }
        }

        internal static bool IsValidDirectoryPath(string path) =>
            ClrExtensions.IsValidDirectoryPath(path);

        /// <summary>
        /// Major version 10 or higher; used as the default for ShowToast.
        /// </summary>
        public bool IsWin10 => Environment.OSVersion.Version.Major >= 10;

        public bool IsOffline
        {
            get => Get<bool>();
            set => Set(value);
        }

        private string _offlineCatalogFolder;
        public string OfflineCatalogFolder
        {
            get => _offlineCatalogFolder;
            set
            {
                if (!string.IsNullOrEmpty(value) && !IsValidDirectoryPath(value))
                {
                    Logger.Warn($"Invalid Offline Catalog Directory path rejected: '{value}'");
                    RaisePropertyChanged(nameof(OfflineCatalogFolder));
                    return;
                }
                _offlineCatalogFolder = value;
                Settings.Set(() => this.OfflineCatalogFolder);
                Settings.Save();
                RaisePropertyChanged(nameof(OfflineCatalogFolder));
            }
        }

        public GlobalSettings()
        {
            // Assigning through the properties runs their setters, so a restored value that
            // differs from the current one is saved again, and RunInSystemTray shows or disposes
            // the tray.
            RunInSystemTray = Settings.Get(() => this.RunInSystemTray, true);
            AllowInstalls = Settings.Get(() => this.AllowInstalls, true);
            ShowToast = Settings.Get(() => ShowToast, IsWin10);

            var offlineFolder = Settings.Get(() => OfflineCatalogFolder, null);
            // A saved folder that is non-empty but fails validation is replaced by an empty string
            // and written back; the field is assigned before Settings.Set so the property the
            // expression points to already returns the empty value.
            if (!string.IsNullOrEmpty(offlineFolder) && !IsValidDirectoryPath(offlineFolder))
            {
                Logger.Warn($"Clearing invalid saved Offline Catalog Directory: '{offlineFolder}'");
                offlineFolder = string.Empty;
                _offlineCatalogFolder = offlineFolder;
                Settings.Set(() => this.OfflineCatalogFolder);
                Settings.Save();
            }

            // Written to the field directly, skipping the setter's validation and save, for a
            // value that is now either valid or empty.
            _offlineCatalogFolder = offlineFolder;
        }

        public override void Load()
        {
            // The download cache is read from ClrExtensions instead of the settings store, then
            // cleared in both places if it fails validation, as the constructor does for the
            // offline folder.
            var savedCache = ClrExtensions.DownloadCacheLocation;
            if (!string.IsNullOrEmpty(savedCache) && !IsValidDirectoryPath(savedCache))
            {
                Logger.Warn($"Clearing invalid saved Download Cache Location: '{savedCache}'");
                savedCache = string.Empty;
                _downloadCacheLocation = savedCache;
                ClrExtensions.DownloadCacheLocation = savedCache;
                Settings.Set(() => this.DownloadCacheLocation);
                Settings.Save();
            }
            _downloadCacheLocation = savedCache;
            // EditMode comes from whether the access key grants the encrypted "DevEditMode" value;
            // it has to be set before SelectedCatalog, whose setter reads it.
            EditMode = AccessKeyLocker.AccessKey.CanAccess(Encryption.Encrypt("DevEditMode"));
            Catalogs catalog = Settings.Get<Catalogs>("Catalog", Catalogs.Default);
            // Outside edit mode the saved catalog is ignored and Default is used.
            SelectedCatalog = EditMode != true ? Catalogs.Default : catalog;
            SelectedFrequency = UpdateFrequency.FromInt(Settings.Get("UpdateFrequency", UpdateFrequency.StableFrequency.Ring));
        }
    }
}
