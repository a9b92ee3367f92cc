// Stand-in for the product's catalog server (not available here; this is not it).
// Usage: CatalogServer <description.json> <port | offline> [output folder]
// Builds the catalog into the output folder (default: a temp folder) and serves it on http://127.0.0.1:<port>/
// until Ctrl+C; "offline" only builds it, for clients that refresh from the folder itself.
using System;
using System.IO;
using System.Threading.Tasks;

namespace CatalogServer
{
    public static class Program
    {
        public static async Task<int> Main(string[] i_Args)
        {
            if (i_Args.Length < 2)
            {
                Console.Error.WriteLine("Usage: CatalogServer <description.json> <port | offline> [output folder]");
                return 2;
            }

            var offline = i_Args[1] == "offline";
            var port = offline ? 0 : int.Parse(i_Args[1]);
            var folder = Path.GetFullPath(i_Args.Length > 2 ? i_Args[2] : Path.Combine(Path.GetTempPath(), "CatalogServer-" + i_Args[1]));
            var catalog = await CatalogBuilder.BuildAsync(i_Args[0], folder, offline ? folder : $"http://127.0.0.1:{port}/");
            Console.WriteLine("Catalog: " + catalog);
            if (offline)
            {
                return 0;
            }

            using (var server = new CatalogHttpServer(folder, port))
            {
                var stop = new TaskCompletionSource();
                Console.CancelKeyPress += (i_Sender, i_E) =>
                {
                    i_E.Cancel = true;
                    stop.TrySetResult();
                };
                Console.WriteLine($"Serving {folder} on {server.Url} (Ctrl+C stops)");
                await stop.Task;
            }

            return 0;
        }
    }
}
