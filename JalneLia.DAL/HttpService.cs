/*
 * Downloads, uploads and probes files on remote servers through WebClient and HttpWebRequest,
 * turning WebClient's completion events into awaitable tasks with a TaskCompletionSource. A
 * download either fetches one file or walks a manifest's binaries one after another on a single
 * WebClient. A single-file download can be skipped when the remote Last-Modified time equals the
 * local file's write time. Existence, size and timestamp probes send a GET with the server's
 * credentials and port and block on the response, inside Task.Run where the method is async. Both
 * download paths and the server-based probes attach a proxy built from the web configuration when
 * a proxy server is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using JalneLia.DAL.Helpers;
using JalneLia.DAL.Models;
using JalneLia.Models;
using JalneLia.Models.Interfaces;
using NLog;

namespace JalneLia.DAL
{
    /// <summary>
    /// Holds no per-call state besides the configuration, so each call builds its own WebClient or
    /// request and disposes or closes it itself.
    /// </summary>
    public class HttpService : IHttpService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Supplies the proxy host, port, bypass flag and proxy credentials; ConfigureProxy reads
        /// it each time a request needs a proxy.
        /// </summary>
        private readonly IWebConfiguration _webConfiguration;

        /// <summary>
        /// Without an injected configuration a default WebConfiguration is created, so
        /// _webConfiguration is never null afterwards.
        /// </summary>
        public HttpService(IWebConfiguration i_WebConfiguration = null)
        {
            _webConfiguration = i_WebConfiguration ?? new WebConfiguration();
        }

        private HttpWebRequest CreateHttpWebRequest(IRemoteServer i_Server, string i_RemoteFilename)
        {
            var uri = new Uri($"{i_Server.Server}/{i_RemoteFilename}");
            var ub = new UriBuilder(uri);
            ub.Port = i_Server.Port;
            var request = (HttpWebRequest)WebRequest.Create(ub.Uri);
            request.Method = "GET";
            request.KeepAlive = true;
            request.Timeout = -1;
            request.UserAgent = "Fabrikam Update";
            request.Credentials = new NetworkCredential(i_Server.Username, i_Server.Password);
            request.PreAuthenticate = true;

            return request;
        }

        /// <summary>
        /// With a manifest, every binary goes through one WebClient: each finished file dequeues
        /// the next, and the task completes with the last file's user state once the queue is
        /// empty. Without a manifest the call goes to the single-file overload with the file's
        /// server, path, local location and query; only that path uses i_OnlyIfNewer.
        /// </summary>
        public Task<object> DownloadFileAsync(IRemoteFile i_RemoteFile, DownloadPacket i_UserData, DownloadProgressChangedEventHandler i_Progress = null, bool i_OnlyIfNewer = false, CancellationToken? i_Token = null)
        {
            // A token that is already cancelled throws OperationCanceledException here, before any
            // WebClient is created.
            i_Token?.ThrowIfCancellationRequested();

            if (i_RemoteFile.Manifest != null)
            {
                var queue = new Queue<Tuple<Uri, string>>();
                // DownloadNextUri increments this before each start, so the first binary downloads
                // with index 1, the second with 2, and so on.
                i_UserData.MultiFileManifestIndex = 0;
                var web = new WebClient
                {
                    Credentials = new NetworkCredential(i_RemoteFile.Server.Username, i_RemoteFile.Server.Password),
                };

                if (!_webConfiguration.ProxyServer.IsNullOrEmpty())
                {
                    web.Proxy = ConfigureProxy();
                }
                var tcs = new TaskCompletionSource<object>();

                // Cancellation is only noticed when progress is reported; CancelAsync then raises
                // the completion event with Cancelled set, which cancels the task.
                web.DownloadProgressChanged += (i_Sender, i_Args) =>
                {
                    if (i_Token == null)
                    {
                        return;
                    }

                    if (i_Token.Value.IsCancellationRequested)
                    {
                        web.CancelAsync();
                    }
                };

                if (i_Progress != null)
                {
                    // Added after the cancellation handler, so on each progress event the token is
                    // checked before the caller's handler runs.
                    web.DownloadProgressChanged += i_Progress;
                }

                // Runs once per file. Cancellation marks the packet, empties the queue so no
                // further file starts, and cancels the task; an error faults the task with its
                // base exception wrapped; success starts the next queued file or, when none is
                // left, disposes the client and completes the task.
                web.DownloadFileCompleted += (i_Sender, i_E) =>
                {
                    if (i_E.Cancelled)
                    {
                        if (i_E.UserState is DownloadPacket packet)
                        {
                            packet.DownloadInfo.IsCanceled = true;
                        }

                        queue.Clear();
                        web.Dispose();
                        tcs.SetCanceled();
                    }
                    else if (i_E.Error != null)
                    {
                        web.Dispose();
                        tcs.SetException(new WebClientDownloadException(i_E.Error.GetBaseException()));
                    }
                    else
                    {
                        if (queue.Any())
                        {
                            DownloadNextUri();
                        }
                        else
                        {
                            web.Dispose();
                            tcs.SetResult(i_E.UserState);
                        }
                    }
                };

                // Used for the first start and from the completion handler; it must only run while
                // the queue has an entry, since Dequeue throws on an empty queue. Every file
                // carries the same i_UserData as user state.
                void DownloadNextUri()
                {
                    i_UserData.MultiFileManifestIndex++;
                    var item = queue.Dequeue();
                    web.DownloadFileAsync(
                        item.Item1,
                        item.Item2,
                        i_UserData);
                }

                // The whole queue is built and every target folder created before the first
                // download starts, so an exception in this loop leaves the method before anything
                // is fetched. A null RemoteLocation becomes an empty string, which the Uri
                // constructor rejects with UriFormatException.
                foreach (var binary in i_RemoteFile.Manifest.Binaries)
                {
                    var uri = new Uri(binary.RemoteLocation ?? "");
                    // Each local target is checked against the download cache folder, or the
                    // default cache location when none is set.
                    PathValidator.ValidatePathWithinDirectory(binary.LocalLocation, ClrExtensions.DownloadCacheLocation ?? ClrExtensions.DefaultDownloadCacheLocation);
                    if (!Directory.Exists(Path.GetDirectoryName(binary.LocalLocation)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(binary.LocalLocation));
                    }

                    queue.Enqueue(new Tuple<Uri, string>(uri, binary.LocalLocation));
                }

                DownloadNextUri();
                return tcs.Task;
            }

            return DownloadFileAsync(i_RemoteFile.Server, i_RemoteFile.File, i_RemoteFile.LocalLocation, i_UserData, i_Progress, i_OnlyIfNewer, i_Token, i_RemoteFile.Query);
        }

        /// <summary>
        /// With i_OnlyIfNewer the remote Last-Modified time is read first and, when it equals the
        /// local write time, the task completes with null without downloading. After a successful
        /// download the local write time is set to that remote time, so the next comparison can
        /// match.
        /// </summary>
        public Task<object> DownloadFileAsync(IRemoteServer i_Server, string i_RemoteFullFilename, string i_LocalFullFilename, DownloadPacket i_UserData, DownloadProgressChangedEventHandler i_Progress = null, bool i_OnlyIfNewer = false, CancellationToken? i_Token = null, string i_OptionalQuery = null)
        {
            DateTime? remoteLastWriteTime = null;

            if (i_OnlyIfNewer)
            {
                remoteLastWriteTime = GetRemoteFilenameTimestamp(i_Server, i_RemoteFullFilename);

                // A missing local file reports a write time in 1601 and a failed remote lookup
                // gives null, so neither case matches and the file is downloaded.
                if (remoteLastWriteTime == File.GetLastWriteTime(i_LocalFullFilename))
                {
                    return Task.FromResult((object)null);
                }
            }

            var web = new WebClient
            {
                Credentials = new NetworkCredential(i_Server.Username, i_Server.Password),
            };

            if (!_webConfiguration.ProxyServer.IsNullOrEmpty())
            {
                web.Proxy = ConfigureProxy();
            }

            var tcs = new TaskCompletionSource<object>();

            web.DownloadProgressChanged += (i_Sender, i_Args) =>
            {
                if (i_Token == null)
                {
                    return;
                }

                if (i_Token.Value.IsCancellationRequested)
                {
                    web.CancelAsync();
                }
            };

            if (i_Progress != null)
            {
                web.DownloadProgressChanged += i_Progress;
            }

            // The client is disposed first in every outcome; the task is then cancelled, faulted
            // with the base exception wrapped in WebClientDownloadException, or completed with the
            // user state passed to DownloadFileAsync.
            web.DownloadFileCompleted += (i_Sender, i_E) =>
            {
                web.Dispose();
                if (i_E.Cancelled)
                {
                    if (i_E.UserState is DownloadPacket packet)
                    {
                        packet.DownloadInfo.IsCanceled = true;
                    }

                    tcs.SetCanceled();
                }
                else if (i_E.Error != null)
                {
                    tcs.SetException(new WebClientDownloadException(i_E.Error.GetBaseException()));
                }
                else
                {
                    // Set only when i_OnlyIfNewer obtained a remote time.
                    if (remoteLastWriteTime != null && remoteLastWriteTime.HasValue)
                    {
                        File.SetLastWriteTime(i_LocalFullFilename, remoteLastWriteTime.Value);
                    }

                    tcs.SetResult(i_E.UserState);
                }
            };

            // Safely combine server URL with filename and optional query string
            var urlString = i_OptionalQuery.IsNotNullOrEmpty() 
                ? $"{i_Server.Server}/{i_RemoteFullFilename}{i_OptionalQuery}"
                : $"{i_Server.Server}/{i_RemoteFullFilename}";
            
            Uri uri;
            try
            {
                uri = new Uri(urlString);
            }
            catch (UriFormatException ex)
            {
                throw new UriFormatException($"Invalid URI constructed from Server='{i_Server.Server}', File='{i_RemoteFullFilename}', Query='{i_OptionalQuery}': {urlString}", ex);
            }
            
            // The download writes straight to i_LocalFullFilename, so its folder has to exist
            // before the transfer starts.
            if (!Directory.Exists(Path.GetDirectoryName(i_LocalFullFilename)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(i_LocalFullFilename));
            }

            web.DownloadFileAsync(uri, i_LocalFullFilename, i_UserData);
            return tcs.Task;
        }

        /// <summary>
        /// Posts the local file to Server/filename with the server's credentials; an error faults
        /// the task with the exception as raised, and the client is disposed after the task is
        /// settled.
        /// </summary>
        public Task<object> UploadFileAsync(IRemoteServer i_Server, string i_RemoteFullFilename, string i_LocalFullFilename, object i_UserData, UploadProgressChangedEventHandler i_Progress = null)
        {
            var web = new WebClient
            {
                Credentials = new NetworkCredential(i_Server.Username, i_Server.Password),
            };
            var tcs = new TaskCompletionSource<object>();

            if (i_Progress != null)
            {
                web.UploadProgressChanged += i_Progress;
            }

            web.UploadFileCompleted += (i_Sender, i_E) =>
            {
                if (i_E.Cancelled)
                {
                    tcs.SetCanceled();
                }
                else if (i_E.Error != null)
                {
                    tcs.SetException(i_E.Error);
                }
                else
                {
                    tcs.SetResult(i_E.UserState);
                }

                web.Dispose();
            };

            var uri = new Uri($"{i_Server.Server}/{i_RemoteFullFilename}");
            web.UploadFileAsync(uri, "POST", i_LocalFullFilename, i_UserData);
            return tcs.Task;
        }

        /// <summary>
        /// True only for a 200 response; any other status or any exception thrown while sending the
        /// request leaves the result false. Building the request happens outside the try, so a bad
        /// address faults the returned task instead.
        /// </summary>
        public async Task<bool> RemoteFileExist(IRemoteServer i_Server, string i_RemoteFilename)
        {
            var exist = false;

            await Task.Run(() =>
            {
                var request = CreateHttpWebRequest(i_Server, i_RemoteFilename);

                if (!_webConfiguration.ProxyServer.IsNullOrEmpty())
                {
                    request.Proxy = ConfigureProxy();
                }

                try
                {
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        exist = response.StatusCode == HttpStatusCode.OK;
                    }
                }
                catch
                {
                    // ignored
                }
            });

            return exist;
        }

        /// <summary>
        /// Takes a full URL and sends no credentials and no proxy; the same 200-only rule applies,
        /// and an invalid URL throws from the Uri constructor outside the try, faulting the
        /// returned task.
        /// </summary>
        public async Task<bool> RemoteFileExist(string i_RemoteFilename)
        {
            var exist = false;

            await Task.Run(() =>
            {
                var uri = new Uri(i_RemoteFilename);
                var ub = new UriBuilder(uri);
                var request = (HttpWebRequest)WebRequest.Create(ub.Uri);
                request.Method = "GET";
                request.KeepAlive = true;
                request.Timeout = -1;
                request.UserAgent = "Fabrikam Update";
                request.PreAuthenticate = true;
                try
                {
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        exist = response.StatusCode == HttpStatusCode.OK;
                    }
                }
                catch
                {
                    // ignored
                }
            });

            return exist;
        }

        /// <summary>
        /// Renames over FTP, so Server must give an ftp URI or the cast to FtpWebRequest throws
        /// outside the try. Any failure of the rename itself returns false.
        /// </summary>
        public bool RenameFile(IRemoteServer i_Server, string i_RemoteSourceFilename, string i_RemoteTargetFilename)
        {
            var uri = new Uri($"{i_Server.Server}/{i_RemoteSourceFilename}");
            var request = (FtpWebRequest)WebRequest.Create(uri);
            request.Credentials = new NetworkCredential(i_Server.Username, i_Server.Password);
            try
            {
                request.Method = "RENAME";
                request.RenameTo = i_RemoteTargetFilename;
                request.GetResponse().Close();
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads Last-Modified from a GET response; a failed request, a missing header or an
        /// unparsable date gives null. DateTime.Parse turns the header's GMT time into local time,
        /// the same kind File.GetLastWriteTime reports, so the only-if-newer comparison compares
        /// like with like.
        /// </summary>
        private DateTime? GetRemoteFilenameTimestamp(IRemoteServer i_Server, string i_RemoteFilename)
        {
            var request = CreateHttpWebRequest(i_Server, i_RemoteFilename);

            if (!_webConfiguration.ProxyServer.IsNullOrEmpty())
            {
                request.Proxy = ConfigureProxy();
            }

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return DateTime.Parse(response.Headers["Last-Modified"]);
                }
            }
            catch
            {
                // ignored
            }

            return null;
        }

        public async Task<long> GetFileSize(IRemoteFile i_RemoteFile)
        {
            return await GetFileSize(i_RemoteFile.Server, i_RemoteFile.File);
        }

        /// <summary>
        /// Returns the response's ContentLength, which is -1 when the server sends no
        /// Content-Length header; a failed request also leaves -1.
        /// </summary>
        public async Task<long> GetFileSize(IRemoteServer i_Server, string i_RemoteFilename)
        {
            long size = -1;
            await Task.Run(() =>
            {
                var request = CreateHttpWebRequest(i_Server, i_RemoteFilename);

                if (!_webConfiguration.ProxyServer.IsNullOrEmpty())
                {
                    request.Proxy = ConfigureProxy();
                }

                try
                {
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        size = response.ContentLength;
                    }
                }
                catch
                {
                    // ignored
                }
            });

            return size;
        }

        /// <summary>
        /// True when a network interface is up and the string is either a rooted path, taken as
        /// local with no further check, or a URL WebClient can open a stream to. Any exception,
        /// including one for an unusable URL, gives false.
        /// </summary>
        public bool IsNetworkLikelyAvailable(string i_Url)
        {
            try
            {
                if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                {
                    // if a file or which is deemed to be rooted, assume
                    // a local fetch
                    if (Path.IsPathRooted(i_Url))
                    {
                        return true;
                    }
                    // if the URL string can connect, assume yes

                    using (var client = new WebClient())
                        using (client.OpenRead(i_Url))
                        {
                            return true;
                        }
                }
            }
            catch
            {
                // swallow
            }

            return false;
        }

        /// <summary>
        /// The configured port replaces any port in the proxy host string. The proxy uses the
        /// process's default credentials unless a proxy user name is configured, in which case the
        /// stored password is decrypted and sent with that name; the trace line logs the address
        /// and user name only.
        /// </summary>
        private IWebProxy ConfigureProxy()
        {
            var ub = new UriBuilder(_webConfiguration.ProxyServer);
            ub.Port = _webConfiguration.ProxyPort;
            var proxy = new WebProxy
            {
                Address = ub.Uri,
                BypassProxyOnLocal = _webConfiguration.BypassProxyOnLocal,
                UseDefaultCredentials = true,
            };

            if (_webConfiguration.Username.IsNotNullOrEmpty())
            {
                proxy.UseDefaultCredentials = false;
                proxy.Credentials =
                    new NetworkCredential(_webConfiguration.Username, Encryption.Decrypt(_webConfiguration.Password));
            }

            Logger.Trace($"   Using configured proxy ({proxy.Address} - {_webConfiguration?.Username})");
            return proxy;
        }
    }
}
