// Stand-in for the product's catalog server (not available here; this is not it): serves a catalog folder's files over HTTP.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CatalogServer
{
    /// <summary>
    /// Answers GET with the file under the folder that the URL's path names (leading slashes and the query ignored),
    /// 404 otherwise, on 127.0.0.1 at the given port (0 = a free one) until disposed.
    /// </summary>
    public sealed class CatalogHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;

        public CatalogHttpServer(string i_Folder, int i_Port = 0)
        {
            _folder = Path.GetFullPath(i_Folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Port = i_Port != 0 ? i_Port : FreePort();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public int Port { get; }

        public string Url => $"http://127.0.0.1:{Port}/";

        public void Dispose()
        {
            _listener.Close();
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                using (var response = context.Response)
                {
                    var file = Path.GetFullPath(Path.Combine(_folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/')));
                    response.StatusCode = file.StartsWith(_folder) && File.Exists(file) ? 200 : 404;
                    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} {response.StatusCode}");
                    if (response.StatusCode == 200)
                    {
                        var bytes = await File.ReadAllBytesAsync(file);
                        response.ContentLength64 = bytes.Length;
                        await response.OutputStream.WriteAsync(bytes);
                    }
                }
            }
        }
    }
}
