/*
 * Tests HttpService against a live loopback web server that is started before each test and
 * stopped after it. Requests are built from DefaultRemoteServer or DefaultRemoteFile values that
 * point at the port the server actually bound. The Serve handler records every path and query, and
 * it keeps the uploaded bytes and the last Proxy-Authorization header, so each test can check what
 * really arrived. InitializeAsync has to finish before BaseUrl is read, and each test writes under
 * its own new folder inside the download cache.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using JalneLia.DAL;
using JalneLia.DAL.Helpers;
using JalneLia.DAL.Models;
using JalneLia.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

namespace JalneLia.Tests
{
    /// <summary>
    /// One Kestrel app on 127.0.0.1 plays the web server: /files/* with a fixed Last-Modified, /upload (keeps the
    /// posted file) and /proxy/* (a proxy that wants Basic credentials, challenging with 407).
    /// </summary>
    public class HttpServiceTests : IAsyncLifetime
    {
        /// <summary>
        /// Every successful response sends this UTC instant as Last-Modified. The only-if-newer
        /// test converts it to local time because File.SetLastWriteTime and GetLastWriteTime work
        /// in local time.
        /// </summary>
        private static readonly DateTime Modified = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        /// <summary>
        /// Each awaited service call is bounded with WaitAsync. A hung request then fails the test
        /// with a TimeoutException instead of stalling the run.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Concurrent because Kestrel runs the handler on pool threads while the test thread reads
        /// the queue. Each entry is the path plus the query, for example /files/a.bin?v=2.
        /// </summary>
        private readonly ConcurrentQueue<string> _requests = new ConcurrentQueue<string>();
        /// <summary>
        /// xUnit builds one instance per test, so every test gets a distinct GUID-named folder. The
        /// tests or the service create it when they need it.
        /// </summary>
        private readonly string _folder = Path.Combine(ClrExtensions.DownloadCacheLocation, "http-" + Guid.NewGuid().ToString("N"));
        private WebApplication _app;
        private byte[] _uploaded;
        private string _proxyAuthorization;

        private string BaseUrl => _app.Urls.First();
        /// <summary>
        /// A new server object is built on each access. Port repeats the port that is already
        /// inside the URL.
        /// </summary>
        private DefaultRemoteServer Server => new DefaultRemoteServer { Server = BaseUrl, Port = new Uri(BaseUrl).Port };
        /// <summary>
        /// global:: selects the top-level Models namespace, because a plain Models here would
        /// resolve to the imported JalneLia.Models.
        /// </summary>
        private static DownloadPacket Packet() => new DownloadPacket { DownloadInfo = new global::Models.DownloadInfo() };

        public async Task InitializeAsync()
        {
            // The slim builder with every logging provider removed keeps the server small and
            // keeps test output free of request logs.
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            _app = builder.Build();
            // One terminal delegate receives every request, so Serve does its own routing by path.
            _app.Run(Serve);
            await _app.StartAsync();
        }

        public async Task DisposeAsync() => await _app.DisposeAsync();

        private async Task Serve(HttpContext i_Context)
        {
            var (request, response) = (i_Context.Request, i_Context.Response);
            // The request is recorded before dispatch, so 404 and 407 requests also show up in
            // _requests.
            _requests.Enqueue(request.Path + request.QueryString);
            if (request.Path == "/upload")
            {
                // The response is left at the default 200 with an empty body.
                var form = await request.ReadFormAsync();
                using var data = new MemoryStream();
                await form.Files[0].CopyToAsync(data);
                _uploaded = data.ToArray();
                return;
            }
            if (request.Path.StartsWithSegments("/proxy"))
            {
                // Each proxied request overwrites this field. After a 407 and a retry, it
                // therefore holds the credentials of the request that got through.
                _proxyAuthorization = request.Headers["Proxy-Authorization"];
                // With no credentials the handler returns the Basic challenge, and the client has
                // to resend with Proxy-Authorization. With credentials it falls through and serves
                // the normal body.
                if (_proxyAuthorization.IsNullOrEmpty())
                {
                    response.StatusCode = 407;
                    response.Headers["Proxy-Authenticate"] = "Basic realm=\"loopback\"";
                    return;
                }
            }
            else if (!request.Path.StartsWithSegments("/files") || request.Path.Value.Contains("missing"))
            {
                response.StatusCode = 404;
                return;
            }
            var body = Encoding.UTF8.GetBytes("content of " + request.Path);
            // The "R" format writes the RFC 1123 GMT form that HTTP date headers use.
            response.Headers["Last-Modified"] = Modified.ToString("R");
            // The size theory expects exactly this byte count back from GetFileSize.
            response.ContentLength = body.Length;
            await response.Body.WriteAsync(body);
        }

        /// <summary>
        /// Binding loopback port 0 and releasing it at once yields a port with no listener. Tests
        /// use it as an address that refuses connections.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task DownloadFile_CreatesFolderFillsFileAppendsQueryAndHandsBackUserState()
        {
            var packet = Packet();
            // The "new" subfolder does not exist yet, so a successful call also shows that the
            // service creates missing folders.
            var remote = new DefaultRemoteFile { Server = Server, File = "files/a.bin", Query = "?v=2", LocalLocation = Path.Combine(_folder, "new", "a.bin") };

            var result = await new HttpService().DownloadFileAsync(remote, packet).WaitAsync(Timeout);

            Assert.Same(packet, result);
            Assert.Equal("content of /files/a.bin", File.ReadAllText(remote.LocalLocation));
            // The Query string is appended as given, leading question mark included.
            Assert.Contains("/files/a.bin?v=2", _requests);
        }

        [Fact]
        public async Task DownloadFile_OnlyIfNewer_SkipsFileWithServerTimeAndStampsFetchedFile()
        {
            var local = Path.Combine(_folder, "b.bin");
            Directory.CreateDirectory(_folder);
            File.WriteAllText(local, "local");
            // Same instant as Last-Modified, so the server copy is not newer. The call returns
            // null and leaves the file untouched.
            File.SetLastWriteTime(local, Modified.ToLocalTime());
            var service = new HttpService();

            Assert.Null(await service.DownloadFileAsync(Server, "files/b.bin", local, Packet(), i_OnlyIfNewer: true).WaitAsync(Timeout));
            Assert.Equal("local", File.ReadAllText(local));

            // One day older makes the server copy newer. After the fetch, the file's write time is
            // set to the server's Last-Modified.
            File.SetLastWriteTime(local, Modified.ToLocalTime().AddDays(-1));
            await service.DownloadFileAsync(Server, "files/b.bin", local, Packet(), i_OnlyIfNewer: true).WaitAsync(Timeout);
            Assert.Equal("content of /files/b.bin", File.ReadAllText(local));
            Assert.Equal(Modified.ToLocalTime(), File.GetLastWriteTime(local));
        }

        [Fact]
        public async Task DownloadManifest_PutsEveryBinaryInDownloadCacheAndRefusesTargetOutsideIt()
        {
            var packet = Packet();
            var names = new[] { "one.dll", "two.dll" };
            var manifest = new MultiBinaryManifest();
            // Each binary uses an absolute URL on this server and a local path under _folder,
            // which already lies inside the download cache.
            manifest.Binaries.AddRange(names.Select(i_X => new ManifestBinary { RemoteLocation = $"{BaseUrl}/files/{i_X}", LocalLocation = Path.Combine(_folder, "app", i_X) }));
            var service = new HttpService();

            await service.DownloadFileAsync(new DefaultRemoteFile { Server = Server, Manifest = manifest }, packet).WaitAsync(Timeout);

            // MultiFileManifestIndex ends at the number of binaries fetched, which is 2 here.
            Assert.Equal(2, packet.MultiFileManifestIndex);
            Assert.All(names, i_X => Assert.Equal("content of /files/" + i_X, File.ReadAllText(Path.Combine(_folder, "app", i_X))));

            // The two .. segments climb out of _folder and the download cache. Once this entry is
            // added, the whole manifest has to be refused.
            manifest.Binaries.Add(new ManifestBinary { RemoteLocation = $"{BaseUrl}/files/evil.dll", LocalLocation = Path.Combine(_folder, "..", "..", "evil.dll") });
            // Assert.Throws rather than ThrowsAsync: the refusal is expected synchronously from
            // the call itself, before any task is returned to await.
            Assert.Throws<UnauthorizedAccessException>(() => { _ = service.DownloadFileAsync(new DefaultRemoteFile { Server = Server, Manifest = manifest }, Packet()); });
        }

        [Fact]
        public async Task UploadFile_PostsTheFile()
        {
            var local = Path.Combine(_folder, "up.txt");
            Directory.CreateDirectory(_folder);
            File.WriteAllText(local, "uploaded text");
            var state = new object();

            // The state object comes back unchanged, and the handler's stored bytes show the file
            // body arrived intact.
            Assert.Same(state, await new HttpService().UploadFileAsync(Server, "upload", local, state).WaitAsync(Timeout));
            Assert.Equal("uploaded text", Encoding.UTF8.GetString(_uploaded));
        }

        [Theory]
        [InlineData("files/c.bin", true)]
        [InlineData("files/missing.bin", false)]
        public async Task RemoteFileExistAndGetFileSize_AnswerForPresentAndMissingFile(string i_File, bool i_Present)
        {
            var service = new HttpService();
            // Present files expect the handler body length, for example "content of /files/c.bin"
            // = 11 + 12 = 23. Missing files expect -1.
            var size = i_Present ? ("content of /" + i_File).Length : -1;

            // Each query has two overloads, server plus relative path and full URL or remote file,
            // and both must give the same answer.
            Assert.Equal(i_Present, await service.RemoteFileExist(Server, i_File));
            Assert.Equal(i_Present, await service.RemoteFileExist($"{BaseUrl}/{i_File}"));
            Assert.Equal(size, await service.GetFileSize(Server, i_File));
            Assert.Equal(size, await service.GetFileSize(new DefaultRemoteFile { Server = Server, File = i_File }));
        }

        [Fact]
        public void IsNetworkLikelyAvailable_TrueForRootedPathAndReachableUrlFalseForClosedPort()
        {
            var service = new HttpService();

            // A rooted local path such as the temp folder is expected to count as available.
            Assert.True(service.IsNetworkLikelyAvailable(Path.GetTempPath()));
            Assert.True(service.IsNetworkLikelyAvailable($"{BaseUrl}/files/d.bin"));
            // Nothing listens on the port that FreePort returns, so the connection is refused and
            // the check reports false.
            Assert.False(service.IsNetworkLikelyAvailable($"http://127.0.0.1:{FreePort()}/files/d.bin"));
        }

        [Fact]
        public async Task DownloadFile_GoesThroughConfiguredProxyWithDecryptedCredentials()
        {
            // The proxy is the test server itself. BypassProxyOnLocal is off, so even a loopback
            // target goes through it. The password is stored encrypted and has to reach the Basic
            // header in plain form.
            var configuration = new WebConfiguration
            {
                ProxyServer = "http://127.0.0.1", ProxyPort = new Uri(BaseUrl).Port, BypassProxyOnLocal = false,
                Username = "proxy-user", Password = Encryption.Encrypt("proxy-secret"),
            };
            var local = Path.Combine(_folder, "p.bin");
            // The target is a closed port, so the body can only arrive through the proxy, which
            // serves it from the request path.
            var unreachable = new DefaultRemoteServer { Server = $"http://127.0.0.1:{FreePort()}" };

            await new HttpService(configuration).DownloadFileAsync(unreachable, "proxy/p.bin", local, Packet()).WaitAsync(Timeout);

            Assert.Equal("content of /proxy/p.bin", File.ReadAllText(local));
            // Basic credentials are base64 of "user:password" in UTF-8, as the Basic scheme
            // defines.
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("proxy-user:proxy-secret")), _proxyAuthorization);
        }

        [Fact]
        public void RenameFile_RenamesOnFtpServerAndAnswersFalseForMissingFile()
        {
            // Disposed at the end of the test. Files are placed straight into its Root folder and
            // checked there afterwards.
            using var ftp = new FtpServer();
            File.WriteAllText(Path.Combine(ftp.Root, "old.txt"), "ftp");

            Assert.True(new HttpService().RenameFile(ftp.Server, "old.txt", "new.txt"));
            Assert.Equal("ftp", File.ReadAllText(Path.Combine(ftp.Root, "new.txt")));
            Assert.False(File.Exists(Path.Combine(ftp.Root, "old.txt")));
            // Renaming a file that does not exist reports false instead of throwing.
            Assert.False(new HttpService().RenameFile(ftp.Server, "missing.txt", "other.txt"));
        }
    }
}
