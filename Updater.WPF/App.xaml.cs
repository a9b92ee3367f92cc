using System;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Cannoli.UniversalSettings;
using JalneLia.DAL;
using JalneLia.Models;
using NLog;
using SignalRCore;
using Updater.WPF.Services;
using Updater.WPF.Views.MainView;

namespace Updater.WPF
{
    /// <summary>
    /// The program's start: reads App.config (Server, CatalogFile, SignalRHubUrl) and the user's
    /// settings, builds the data layer and the main window, refreshes the catalog and listens to the hub.
    /// </summary>
    public partial class App : Application
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly CancellationTokenSource _signalRCancellation = new CancellationTokenSource();

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // GlobalSettings.Load takes the cache location from ClrExtensions; its setter stores it
            // under this key.
            ClrExtensions.DownloadCacheLocation = Settings.Get("DownloadCacheLocation", (string)null);
            var globalSettings = new GlobalSettings();
            globalSettings.Load();

            // A set offline catalog folder replaces the catalog server.
            var isOffline = !string.IsNullOrEmpty(globalSettings.OfflineCatalogFolder);
            globalSettings.IsOffline = isOffline;
            var updateService = new UpdateServiceViewModel(
                new UpdaterDal(new LightDbCatalogManager(), globalSettings.ProxyConfiguration),
                isOffline ? globalSettings.OfflineCatalogFolder : ConfigurationManager.AppSettings["Server"],
                isOffline,
                ConfigurationManager.AppSettings["CatalogFile"]);

            MainWindow = new MainView { DataContext = new MainViewModel(globalSettings, updateService, new LogTelemetryClient()) };
            MainWindow.Show();

            var hubUrl = ConfigurationManager.AppSettings["SignalRHubUrl"];
            if (!string.IsNullOrEmpty(hubUrl))
            {
                // A hub message means the catalog changed: it is fetched again.
                var signalR = new SignalRCoreBridge
                {
                    MessageReceivedAction = i_Message => Dispatcher.InvokeAsync(() => RefreshCatalog(updateService))
                };
                _ = signalR.InitializeSignalR(new SignalRConfiguration { SignalRUrl = hubUrl }, Environment.UserName, _signalRCancellation.Token);
            }

            await RefreshCatalog(updateService);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _signalRCancellation.Cancel();
            SystemTrayService.DisposeSystemTray();
            base.OnExit(e);
        }

        private static async Task RefreshCatalog(UpdateServiceViewModel i_UpdateService)
        {
            try
            {
                await i_UpdateService.RefreshCatalog();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Could not refresh the catalog");
            }
        }
    }
}
