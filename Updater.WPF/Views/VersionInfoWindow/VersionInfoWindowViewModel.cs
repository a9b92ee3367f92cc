/*
 * Holds what a version-info window shows for one AppPackage. Assigning Selected derives the rest:
 * whether the download size shows, the current version, an installed or release date with its
 * label, and the build date. For installed packages the dates come from the file system, from the
 * install folder and its identifying file. Otherwise they come from the package's baseline
 * download info. Lookup failures are logged and fall back to the release-date label, and
 * CloseCommand assigns the passed package before asking WindowService to close the window with a
 * true result.
 */
using System;
using System.IO;
using Cannoli.v5_0.Commands;
using Cannoli.v5_0.Interfaces.Commands;
using JalneLia.Models;
using NLog;
using Updater.WPF.Core;
using Updater.WPF.Properties;
using Updater.WPF.Services;
using Updater.WPF.Views.MainView;

namespace Updater.WPF.Views.VersionInfoWindow
{
    public class VersionInfoWindowViewModel : ViewModelBase
    {
        public AppPackage Selected
        {
            get => Get<AppPackage>();
            // The value is stored first; on null the setter returns, so every derived property
            // keeps whatever an earlier selection set.
            set
            {
                Set(value);

                if (value == null)
                    return;

                try
                {
                    // Size is hidden only when download info exists and reports a remote size of
                    // zero; a null DownloadInfo keeps it visible.
                    IsDownloadSizeVisible = value.DownloadInfo == null || value.DownloadInfo.RemoteSize != 0;
                }
                catch (Exception e)
                {
                    Logger.Error(string.Format("Could not determine downloadInfo size ({0})", e));
                }

                // Reset here so that an uninstalled package, or a failed lookup below, never shows
                // a build date left from an earlier selection.
                IsBuildDateVisible = false;
                if (value.IsInstalled)
                {
                    CurrentVersion = value.InstalledVersion;
                    try
                    {
                        string testFile = Path.Combine(value.InstallPath, value.IdentifyingFile);
                        // The build date is the identifying file's last write time.
                        BuildDate = File.GetLastWriteTime(testFile);
                        DateTime dirCreateDate = Directory.GetCreationTime(value.InstallPath);
                        DateTime fileCreateDate = File.GetCreationTime(testFile);
                        // The later of the two creation times wins: if the file was created after
                        // its folder, the file's time is used.
                        InstalledDate = dirCreateDate > fileCreateDate ? dirCreateDate : fileCreateDate;
                        // Set only when every file lookup succeeded; on failure the label falls
                        // back to release date and the build date stays hidden.
                        IsBuildDateVisible = true;
                        InstalledOrReleaseDateLabel = Resources.VersionInfoWindowViewModel_Selected_INSTALLED_DATE;
                    }
                    catch (Exception e)
                    {
                        // A throw partway through keeps any values already assigned above, such as
                        // CurrentVersion or BuildDate.
                        Logger.Error(e, "Could not find the install date of " + value.Identity);
                        InstalledOrReleaseDateLabel = Resources.VersionInfo_ReleaseDate;
                    }
                }
                else
                {
                    try
                    {
                        // Any throw here, such as from a null BaselineDownloadInfo, is caught
                        // below and leaves CurrentVersion and InstalledDate from an earlier
                        // selection.
                        CurrentVersion = value.BaselineDownloadInfo.Version;
                        InstalledDate = value.BaselineDownloadInfo.RemoteDateTime;
                        InstalledOrReleaseDateLabel = Resources.VersionInfo_ReleaseDate;
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Could not find the install date of " + value.Identity);
                        InstalledOrReleaseDateLabel = Resources.VersionInfo_ReleaseDate;
                    }
                }
            }
        }

        public ProductRemote Product
        {
            get => Get<ProductRemote>();
            set => Set(value);
        }

        public bool IsDownloadSizeVisible
        {
            get => Get<bool>();
            set => Set(value);
        }

        public DateTime InstalledDate
        {
            get => Get<DateTime>();
            set => Set(value);
        }

        public string InstalledOrReleaseDateLabel
        {
            get => Get<string>();
            set => Set(value);
        }

        public DateTime BuildDate
        {
            get => Get<DateTime>();
            set => Set(value);
        }

        public bool IsBuildDateVisible
        {
            get => Get<bool>();
            set => Set(value);
        }

        public Version CurrentVersion
        {
            get => Get<Version>();
            set => Set(value);
        }

        /// <summary>
        /// A plain auto-property rather than a Get/Set-backed one, assigned only by the
        /// two-argument constructor.
        /// </summary>
        public IRelayCommand<AppPackage> CloseCommand { get; set; }
        public GlobalSettings            GlobalSettings
        {
            get => Get<GlobalSettings>();
            set => Set(value);
        }
        public MainViewModel MainViewModel
        {
            get => Get<MainViewModel>();
            set => Set(value);
        }

        public VersionInfoWindowViewModel(GlobalSettings i_GlobalSettings, MainViewModel i_MainViewModel)
        {
            CloseCommand = new RelayCommand<AppPackage>(DoCloseCommand);

            GlobalSettings = i_GlobalSettings;
            MainViewModel  = i_MainViewModel;
        }

        /// <summary>
        /// Leaves CloseCommand, GlobalSettings and MainViewModel unset; DesignVersionInfoWindow
        /// builds on this constructor.
        /// </summary>
        public VersionInfoWindowViewModel()
        {
        }

        private void DoCloseCommand(AppPackage i_Package)
        {
            // Assigning through Selected reruns the setter's derivation before the window closes.
            Selected = i_Package;
            WindowService.CloseWindowWithResult(typeof(VersionInfoWindow), true);
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
