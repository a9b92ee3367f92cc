using System;
using System.Threading.Tasks;
using Cannoli.Services.MessageBox;
using Cannoli.v5_0.Commands;
using Cannoli.v5_0.Interfaces.Commands;
using JalneLia.Models;
using NLog;
using Updater.WPF.Core;
using Updater.WPF.Services;
using OtherVersions = Updater.WPF.Views.OtherVersionsWindow;
using UrlAudit = Updater.WPF.Views.UrlAuditWindow;
using VersionInfo = Updater.WPF.Views.VersionInfoWindow;

namespace Updater.WPF.Views.MainView
{
    /// <summary>
    /// The main window's view model: the catalog's products and, for a package, what the services and
    /// dialogs offer (install or update, uninstall, open, other versions, version info), plus the URL audit.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public MainViewModel(GlobalSettings i_GlobalSettings, UpdateServiceViewModel i_UpdateService, ITelemetryClient i_TelemetryClient)
        {
            GlobalSettings = i_GlobalSettings;
            UpdateService = i_UpdateService;
            UninstallService = new UninstallService(i_UpdateService);
            InstallService = new InstallService(i_UpdateService, UninstallService, i_TelemetryClient);

            InstallCommand = new RelayCommand<AppPackage>(i_Package => Run(() => Install(i_Package)));
            UninstallCommand = new RelayCommand<AppPackage>(i_Package => Run(() => Uninstall(i_Package)));
            OpenCommand = new RelayCommand<AppPackage>(i_Package => Run(() => UpdateService.UpdaterDal.OpenPackage(i_Package)));
            ShowOtherVersionsCommand = new RelayCommand<ProductRemote>(ShowOtherVersions);
            ShowVersionInfoCommand = new RelayCommand<AppPackage>(ShowVersionInfo);
            ShowUrlAuditCommand = new RelayCommand(ShowUrlAudit);
        }

        public GlobalSettings GlobalSettings { get; }
        public UpdateServiceViewModel UpdateService { get; }
        public InstallService InstallService { get; }
        public UninstallService UninstallService { get; }

        public IRelayCommand<AppPackage> InstallCommand { get; }
        public IRelayCommand<AppPackage> UninstallCommand { get; }
        public IRelayCommand<AppPackage> OpenCommand { get; }
        public IRelayCommand<ProductRemote> ShowOtherVersionsCommand { get; }
        public IRelayCommand<AppPackage> ShowVersionInfoCommand { get; }
        public RelayCommand ShowUrlAuditCommand { get; }

        /// <summary>
        /// Downloads the package's download, then queues it for the install service when the download left
        /// it ReadyForInstall; the catalog is refreshed once the queue is drained.
        /// </summary>
        private async Task Install(AppPackage i_Package)
        {
            if (!GlobalSettings.AllowInstalls)
            {
                Logger.Warn($"Installs are turned off; ({i_Package.Identity}) is not installed");
                return;
            }

            await UpdateService.UpdaterDal.DownloadUpdate(i_Package, null, null, ProductStates.ReadyForInstall);
            if (i_Package.State != ProductStates.ReadyForInstall)
            {
                return;
            }

            InstallService.SchedulePackage(i_Package, () => Run(UpdateService.RefreshCatalog));
        }

        private async Task Uninstall(AppPackage i_Package)
        {
            var uninstallCommand = UninstallService.GetUninstallCommand(i_Package);
            await UpdateService.UpdaterDal.UninstallPackage(i_Package, uninstallCommand, true, () => UninstallService.RemoveUninstallCommand(i_Package));
            await UpdateService.RefreshCatalog();
        }

        private void ShowOtherVersions(ProductRemote i_Product)
        {
            var viewModel = new OtherVersions.OtherVersionsWindowViewModel(GlobalSettings, this) { Product = i_Product };
            if (WindowService.ShowDialog(new OtherVersions.OtherVersionsWindow(), viewModel) == true && viewModel.Selected != null)
            {
                InstallCommand.Execute(viewModel.Selected);
            }
        }

        private void ShowVersionInfo(AppPackage i_Package)
        {
            WindowService.ShowDialog(new VersionInfo.VersionInfoWindow(), new VersionInfo.VersionInfoWindowViewModel(GlobalSettings, this) { Selected = i_Package });
        }

        /// <summary>
        /// The URLs of the loaded catalog; the full list only in edit mode, else the domains.
        /// </summary>
        private void ShowUrlAudit()
        {
            var viewModel = new UrlAudit.UrlAuditWindowViewModel();
            viewModel.LoadUrls(UpdateService.UpdaterDal.CatalogManager.UpdateManger, UpdateService.UpdaterDal.GetSelectedCatalog().ToString(), GlobalSettings.EditMode);
            WindowService.ShowDialog(new UrlAudit.UrlAuditWindow(), viewModel);
        }

        /// <summary>
        /// Runs a package job from the UI: a failure is logged and shown, not thrown into the dispatcher.
        /// </summary>
        private static async void Run(Func<Task> i_Job)
        {
            try
            {
                await i_Job();
            }
            catch (Exception e)
            {
                Logger.Error(e);
                new MessageBoxService().ShowError(e.Message);
            }
        }
    }
}
