/*
 * Declares the remote file operations the data layer depends on: uploading and downloading files
 * with optional progress callbacks, checking whether a remote file exists, renaming it, reading
 * its size, and judging whether a URL is likely reachable. Transfers return an untyped object, and
 * downloads carry a DownloadPacket.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using JalneLia.DAL.Models;
using JalneLia.Models;
using JalneLia.Models.Interfaces;
using NLog;

namespace JalneLia.DAL
{
    public interface IHttpService
    {
        Task<object> UploadFileAsync(
            IRemoteServer i_Server,
            string i_RemoteFullFilename,
            string i_LocalFullFilename,
            object i_UserData,
            UploadProgressChangedEventHandler i_Progress = null);

        /// <summary>
        /// Downloads the file described by an IRemoteFile, which bundles the server, remote name
        /// and local folder.
        /// </summary>
        Task<object> DownloadFileAsync(
            IRemoteFile i_RemoteFile,
            DownloadPacket i_UserData,
            DownloadProgressChangedEventHandler i_Progress = null,
            bool i_OnlyIfNewer = false,
            CancellationToken? i_Token = null);

        /// <summary>
        /// Takes the server and both paths directly, plus an optional query string.
        /// </summary>
        Task<object> DownloadFileAsync(
            IRemoteServer i_Server,
            string i_RemoteFullFilename,
            string i_LocalFullFilename,
            DownloadPacket i_UserData,
            DownloadProgressChangedEventHandler i_Progress = null,
            bool i_OnlyIfNewer = false,
            CancellationToken? i_Token = null,
            string i_OptionalQuery = null);

        Task<bool> RemoteFileExist(IRemoteServer i_Server, string i_RemoteFilename);
        /// <summary>
        /// Unlike the other remote calls here, rename is synchronous.
        /// </summary>
        bool RenameFile(IRemoteServer i_Server, string i_RemoteSourceFilename, string i_RemoteTargetFilename);
        Task<long> GetFileSize(IRemoteServer i_Server, string i_RemoteFilename);
        bool IsNetworkLikelyAvailable(string i_Url);
    }
}
