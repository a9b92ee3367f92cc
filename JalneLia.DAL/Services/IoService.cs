using System;
using System.IO;
using System.Threading.Tasks;
using JalneLia.Models;
using JalneLia.Models.Interfaces;
using NLog;

namespace JalneLia.DAL.Services
{
    public class IoService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly HttpService _httpService;

        public IoService(HttpService i_HttpService)
        {
            _httpService = i_HttpService;
        }

        /// <summary>
        /// Fetches Server.Server + "/" + File + Query to LocalLocation. An http, https or ftp server is
        /// downloaded from through HttpService; any other server (a folder, a share or a file: URI, as for
        /// an offline catalog) is copied from, without the query, creating the target's folder. Returns
        /// false, and logs, when anything fails; a failed download leaves no (empty or partial) target behind.
        /// </summary>
        public async Task<bool> Copy(IRemoteFile i_File)
        {
            var downloading = false;
            try
            {
                var server = i_File.Server?.Server ?? string.Empty;
                if (Uri.TryCreate(server, UriKind.Absolute, out var uri) &&
                    (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeFtp))
                {
                    downloading = true;
                    await _httpService.DownloadFileAsync(i_File, null);
                }
                else
                {
                    var source = Path.Combine(uri != null && uri.IsFile ? uri.LocalPath : server, i_File.File);
                    var directory = Path.GetDirectoryName(i_File.LocalLocation);
                    if (directory.IsNotNullOrEmpty())
                    {
                        Directory.CreateDirectory(directory);
                    }

                    await Task.Run(() => File.Copy(source, i_File.LocalLocation, true));
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"  Could not fetch ({i_File.Server?.Server}/{i_File.File}) => {i_File.LocalLocation}");
                if (downloading && File.Exists(i_File.LocalLocation))
                {
                    File.Delete(i_File.LocalLocation);
                }

                return false;
            }
        }
    }
}
