using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using JalneLia.DAL.Services;
using JalneLia.Models;
using JalneLia.Models.Interfaces;
using JalneLia.Models.Properties;
using DownloadPacket = JalneLia.DAL.Models.DownloadPacket;

namespace JalneLia.DAL
{
    public partial class UpdaterDal
    {
        /// <summary>
        ///     Downloads the package's DownloadInfo from its URL through HttpService into the download cache
        ///     (DownloadInfo.ToRemoteFile(node name, target name).LocalLocation, the file InstallUpdate runs).
        ///     A manifest download fetches the manifest file there first, then every binary it lists.
        ///     While it runs the package is Downloading and DownloadCancelUpdate can stop it. Then:
        ///     success with a matching CRC (checked unless Checksum is "NONE" or it is a manifest) => i_CompletionState;
        ///     CRC mismatch => Unknown with the "invalid or corrupt installer" message;
        ///     cancel => state detected again, no message; failure => Unknown with the error's message, rethrown.
        ///     Anything but success deletes what was downloaded.
        /// </summary>
        private async Task DownloadFromWeb(AppPackage i_Package, Action<bool> i_BusyAction,
            string i_OptionalTargetFilename, ProductStates i_CompletionState)
        {
            var downloadInfo = i_Package.DownloadInfo;
            var remoteFileToBeDownloaded = downloadInfo.ToRemoteFile(i_Package.DbNode.Name, i_OptionalTargetFilename);
            Logger.Trace("  Update (" + downloadInfo.RemoteLocation + ") is located on the web");
            i_Package.UpdateStatus(ProductStates.Downloading);

            // Condition: a stale entry of an earlier download of the same DownloadInfo is replaced
            var cancellationTokenSource = new CancellationTokenSource();
            var packet = new DownloadPacket { DownloadInfo = downloadInfo, RemoteFile = remoteFileToBeDownloaded };
            _cancellationTokenSources[downloadInfo] = cancellationTokenSource;
            _downloadTimers[downloadInfo] = packet;
            downloadInfo.IsCanceled = false;
            try
            {
                i_BusyAction?.Invoke(true);
                Logger.Trace("  Downloading (" + downloadInfo.RemoteLocation + ") => " + remoteFileToBeDownloaded.LocalLocation);
                if (downloadInfo.IsManifest)
                {
                    remoteFileToBeDownloaded.Manifest = null;
                    await HttpService.DownloadFileAsync(remoteFileToBeDownloaded, packet, null, false, cancellationTokenSource.Token);
                    remoteFileToBeDownloaded = downloadInfo.ToRemoteFile(i_Package.DbNode.Name, i_OptionalTargetFilename);
                    packet.RemoteFile = remoteFileToBeDownloaded;
                    if (remoteFileToBeDownloaded.Manifest == null)
                    {
                        throw new InvalidDataException("Could not read the manifest (" + remoteFileToBeDownloaded.LocalLocation + ")");
                    }
                }

                await HttpService.DownloadFileAsync(remoteFileToBeDownloaded, packet, null, false, cancellationTokenSource.Token);
                // Condition: a cancel that came before any progress event let the download finish; it still counts
                cancellationTokenSource.Token.ThrowIfCancellationRequested();

                if (downloadInfo.Checksum != "NONE" && !downloadInfo.IsManifest &&
                    await CRCService.GetCRCAsync(remoteFileToBeDownloaded.LocalLocation) != downloadInfo.Checksum)
                {
                    Logger.Error("  Checksum of (" + remoteFileToBeDownloaded.LocalLocation + ") is not " + downloadInfo.Checksum);
                    i_Package.ErrorStateMessage = Resources.UpdaterDal_DownloadFromWeb_Invalid_or_corrupt_installer__Refresh_and_try_again;
                    i_Package.UpdateStatus(ProductStates.Unknown);
                    await DeleteDownload(remoteFileToBeDownloaded);
                    return;
                }

                Logger.Trace("  Complete (" + downloadInfo.RemoteLocation + ")");
                i_Package.UpdateStatus(i_CompletionState);
            }
            catch (Exception ex) when (ex is OperationCanceledException || cancellationTokenSource.IsCancellationRequested || downloadInfo.IsCanceled)
            {
                Logger.Trace("  Cancelled (" + downloadInfo.RemoteLocation + ")");
                await DeleteDownload(remoteFileToBeDownloaded);
                i_Package.RefreshInstalledStatus(i_Package.DbNode);
            }
            catch (Exception ex)
            {
                ex.AppendDownloadInfo(downloadInfo);
                Logger.Error(ex, "Could not download (" + downloadInfo.RemoteLocation + ")");
                await DeleteDownload(remoteFileToBeDownloaded);
                i_Package.ErrorStateMessage = ex.GetBaseException().Message;
                i_Package.UpdateStatus(ProductStates.Unknown);
                throw;
            }
            finally
            {
                packet.DownloadTimer.Dispose();
                if (_downloadTimers.TryGetValue(downloadInfo, out var registeredPacket) && registeredPacket == packet)
                {
                    _downloadTimers.Remove(downloadInfo);
                }

                if (_cancellationTokenSources.TryGetValue(downloadInfo, out var registeredSource) && registeredSource == cancellationTokenSource)
                {
                    _cancellationTokenSources.Remove(downloadInfo);
                }

                cancellationTokenSource.Dispose();
                i_BusyAction?.Invoke(false);
            }
        }

        /// <summary>
        ///     Deletes the downloaded file and the binaries of its manifest, retrying for a few seconds while
        ///     another process still holds a file (sharing violation).
        /// </summary>
        private static async Task DeleteDownload(IRemoteFile i_RemoteFile)
        {
            var files = new[] { i_RemoteFile.LocalLocation }
                .Concat(i_RemoteFile.Manifest?.Binaries.Select(i_X => i_X.LocalLocation) ?? Enumerable.Empty<string>());
            foreach (var file in files.Where(i_X => !string.IsNullOrEmpty(i_X)))
            {
                for (var attempt = 1; ; attempt++)
                {
                    try
                    {
                        File.Delete(file);
                        break;
                    }
                    catch (IOException ex) when ((Marshal.GetHRForException(ex) & 0xFFFF) == ERROR_SHARING_VIOLATION && attempt < 10)
                    {
                        await Task.Delay(500);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex, "  Could not delete (" + file + ")");
                        break;
                    }
                }
            }
        }
    }
}
