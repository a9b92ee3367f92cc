using System;
using System.Diagnostics;
using System.Linq;
using Cannoli.v5_0.Commands;
using Cannoli.v5_0.Interfaces.Commands;
using JalneLia.Models;
using NLog;
using Updater.WPF.Core;
using Updater.WPF.Services;
using Updater.WPF.Views.MainView;
using Models;

namespace Updater.WPF.Views.OtherVersionsWindow
{
    /// <summary>
    ///     The ViewModel responsible for all logic behind the UI of the OtherVersionsWindow.xaml
    /// </summary>
    public class OtherVersionsWindowViewModel : ViewModelBase
    {
        #region Properties

        public ProductRemote Product
        {
            get { return Get<ProductRemote>(); }
            set
            {
                // Assigning a product clears the filter, so every package starts visible.
                Set(value);
                OnUpdateSearch("");
            }
        }

        public AppPackage Selected
        {
            get { return Get<AppPackage>(); }
            set { Set(value); }
        }

        public IRelayCommand<AppPackage> CloseCommand { get; set; }
        public IRelayCommand<AppPackage> ShowAlterateVersionsCommand { get; set; }
        public IRelayCommand<DownloadInfo> InstallAlternateVersionCommand { get; set; }

        public GlobalSettings GlobalSettings
        {
            get { return Get<GlobalSettings>(); }
            set { Set(value); }
        }

        public MainViewModel MainViewModel
        {
            get { return Get<MainViewModel>(); }
            set { Set(value); }
        }

        public bool AreAllBaseline
        {
            get { return Get<bool>(); }
            set { Set(value); }
        }

        public string SearchString
        {
            get { return Get<string>(); }
            set
            {
                if (Set(value))
                {
                    OnUpdateSearch(value);
                }
            }
        }

        /// <summary>
        /// A new command is built on every get.
        /// </summary>
        public IRelayCommand<string> ShowWhatsNew => new RelayCommand<string>(DoShowWhatsNew);

        private void DoShowWhatsNew(string i_Url)
        {
            // Only strings recognized as URLs are opened, through the shell.
            if (i_Url.IsUrl())
            {
                Process.Start(i_Url);
            }
        }

        #endregion Properties

        #region Constructors

        public OtherVersionsWindowViewModel(GlobalSettings i_GlobalSettings, MainViewModel i_MainViewModel)
        {
            CloseCommand = new RelayCommand<AppPackage>(DoCloseCommand);
            ShowAlterateVersionsCommand = new RelayCommand<AppPackage>(DoShowOtherDownloadsCommand);
            InstallAlternateVersionCommand = new RelayCommand<DownloadInfo>(DoInstallAlternateVersionCommand);

            GlobalSettings = i_GlobalSettings;
            MainViewModel = i_MainViewModel;
        }

        public OtherVersionsWindowViewModel()
        {
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        ///     Called when a user clicks on an alternate version to install.
        /// </summary>
        /// <param name="i_DownloadInfo">DownloadInfo object user selects.</param>
        private void DoInstallAlternateVersionCommand(DownloadInfo i_DownloadInfo)
        {
            // The chosen download is stored on the selected package before closing, so the caller
            // receives the package together with its download.
            Selected.DownloadInfo = i_DownloadInfo;
            DoCloseCommand(Selected);
        }

        /// <summary>
        ///     Called when the user clicks on the Alternate Version button or when the VerionDisplayControl is initialized.
        ///     Shows all the available versions that are Baseline versions. (If 1 non baseline is found, hides them all)
        /// </summary>
        /// <param name="i_Package"></param>
        private void DoShowOtherDownloadsCommand(AppPackage i_Package)
        {
            Selected = i_Package;
            // This is true only when every download is a baseline. An empty or missing list also gives true.
            AreAllBaseline = Selected.OtherDownloads?.Any(x => !x.IsaBaseLine) != true;
        }

        /// <summary>
        ///     Close command that returns the downloadInfo associated with the window.
        /// </summary>
        /// <param name="i_Package"></param>
        private void DoCloseCommand(AppPackage i_Package)
        {
            Selected = i_Package;
            // Selected is set before the window closes, because it carries the result of the
            // window.
            WindowService.CloseWindowWithResult(typeof (OtherVersionsWindow), true);
        }

        private void OnUpdateSearch(string i_SearchText)
        {
            if (Product == null)
            {
                return;
            }

            foreach (AppPackage appPackage in Product.OtherVersionPackages)
            {
                // The match is a case-insensitive substring test on the display name. An empty
                // search shows every package.
                if (i_SearchText.IsNullOrEmpty() || appPackage.DisplayName.ToLower().Contains(i_SearchText.ToLower()))
                {
                    appPackage.IsFiltered = false;
                }
                else
                {
                    appPackage.IsFiltered = true;
                }
            }
        }

        public override void Load()
        {
        }

        public override void UnLoad()
        {
        }

        #endregion Methods
    }
}
