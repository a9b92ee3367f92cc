using JalneLia.Models.Interfaces;

namespace JalneLia.DAL.Models
{
    /// <summary>
    /// The catalog location JSON, e.g.
    /// { "File": "UpdaterCatalog.20240131120000123.db", "Server": "https://host/catalog", "Query": "" }:
    /// the database file to fetch and where from. Port -1 stands for the default port of the URL's scheme.
    /// </summary>
    public class DefaultCatalogSettings : ICatalogSettings
    {
        public string File { get; set; }
        public string Server { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int Port { get; set; } = -1;
        public string Query { get; set; }
    }
}
