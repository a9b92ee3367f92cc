/*
 * Runs package installs one at a time on a background task fed from a shared queue.
 * SchedulePackage marks a package queued and starts the processing loop on the first call. The
 * loop installs each package it takes through the UI dispatcher, hands the DAL an uninstall step
 * for downgrades and saves the new uninstall command. When the queue empties it runs the
 * completion action on the UI thread and polls once a second for more work. Install failures set
 * the package to Error, show a message box and are logged.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Cannoli;
using Cannoli.UniversalSettings;
using JalneLia.DAL.Helpers;
using JalneLia.Models;
using JalneLia.Models.Interfaces;
using NLog;
using SignalRCore;
using Updater.WPF.Utilities;
using Timer = System.Timers.Timer;

namespace Updater.WPF.Services
{
    public class InstallService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly UpdateServiceViewModel _updateService;
        private readonly UninstallService _uninstallService;
        private readonly ITelemetryClient _telemetryClient;

        private Task? _processor;
        /// <summary>
        /// ConcurrentBag has no ordering, so packages are not guaranteed to install in the order
        /// they were scheduled.
        /// </summary>
        private readonly ConcurrentBag<AppPackage> _installQueue = new ConcurrentBag<AppPackage>();
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public InstallService(UpdateServiceViewModel i_UpdateService, UninstallService i_UninstallService, ITelemetryClient i_TelemetryClient)
        {
            _updateService = i_UpdateService;
            this._uninstallService = i_UninstallService;
            _telemetryClient = i_TelemetryClient;
        }

        /// <summary>
        /// The finalizer only cancels the token; the loop sees this the next time its wait for new
        /// work ends.
        /// </summary>
        ~InstallService()
        {
            _cancellationTokenSource.Cancel();
        }

        public void SchedulePackage(AppPackage i_Package, Action i_CompletionAction)
        {
            i_Package.UpdateStatus(ProductStates.Queued);
            _installQueue.Add(i_Package);

            // Only the first call starts the loop, so the completion action passed on later calls
            // is not used; the first one runs after each drained batch.
            if (_processor == null)
            {
                _processor = Task.Run(() => ProcessQueue(i_CompletionAction));
            }
        }

        private async Task ProcessQueue(Action? i_CompletionAction)
        {
            do
            {
                while (_installQueue.Any())
                {
                    if (_installQueue.TryTake(out var workPackage))
                    {
                        try
                        {
                            var uninstallCommand = "";

                            // A downgrade: installed 2.0 with download 1.5 fetches the uninstall
                            // command for 2.0 first, while 1.0 to 1.5 leaves the command empty.
                            if (workPackage.InstalledVersion > workPackage.DownloadInfo.Version)
                            {
                                uninstallCommand = _uninstallService.GetUninstallCommand(workPackage);
                            }

                            // The uninstall step is passed to the DAL as a callback rather than
                            // run here; once it has run, the saved command for the old version is
                            // removed.
                            await InstallPackage(workPackage, () =>
                            {
                                return _updateService.UpdaterDal.UninstallPackage(workPackage, uninstallCommand, false, () =>
                                {
                                    _uninstallService.RemoveUninstallCommand(workPackage);
                                });
                            });

                            // Saved in the "UninstallCommands" section that UninstallService falls
                            // back to and removes from.
                            if (workPackage.DownloadInfo.LocalUninstallCommand.IsNotNullOrEmpty())
                            {
                                Settings.Set("UninstallCommands", workPackage.ToSettingsKey(), workPackage.DownloadInfo.LocalUninstallCommand);
                                Settings.Save();
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e);
                        }
                    }
                }

                Application.Current.Dispatcher.Invoke(() => i_CompletionAction?.Invoke());

                // Polls every second until something is queued; cancellation is checked only after
                // that, so it is seen once another package arrives, and that package is left in
                // the queue.
                while (!_installQueue.Any())
                {
                    await Task.Delay(1000);
                }
            } while (!_cancellationTokenSource.IsCancellationRequested);
        }

        private async Task InstallPackage(AppPackage i_Package, Func<Task> i_UninstallCommand)
        {
            try
            {
                // Dispatcher.Invoke with an async lambda returns its Task, which is awaited, so
                // the window is created on the UI thread and the install finishes before the next
                // package is taken.
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    var mainWindow = WindowService.GetMainWindow();
                    var terminationWindow = new Views.TerminateHostAppWindow.TerminateHostAppWindow
                    {
                        Owner = mainWindow
                    };

                    _telemetryClient.TrackEvent("Install package", i_Package);
                    await _telemetryClient.DependencyOperationAsync(async () =>
                        {
                            await _updateService.UpdaterDal
                                .InstallUpdate(i_Package, i_UninstallCommand, terminationWindow);
                        }, "Install package", $"Installing ({i_Package.DownloadInfo.LocalFilename})",
                        i_Package);
                });
            }
            catch (IllegalCharacterException e)
            {
                // Illegal-character errors keep their own message on the package, while other
                // errors get a generic refresh-and-retry text; both show the raw exception message
                // in the box.
                i_Package.UpdateStatus(ProductStates.Error);
                i_Package.ErrorStateMessage = e.Message;
                HandleOpenError(e);
                Logger.Error(e);
            }
            catch (Exception e)
            {
                i_Package.UpdateStatus(ProductStates.Error);
                i_Package.ErrorStateMessage = Properties.Resources.InstallService_InstallPackage_Refresh_and_try_again;
                HandleOpenError(e);
                Logger.Error(e);
            }
        }

        private static void HandleOpenError(Exception i_Exception)
        {
            var messageBox = new Cannoli.Services.MessageBox.MessageBoxService();
            messageBox.ShowError(i_Exception.Message);
        }
    }
}
