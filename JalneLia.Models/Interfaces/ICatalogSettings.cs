namespace JalneLia.Models.Interfaces
{
    /// <summary>
    /// The catalog JSON: which database file to fetch, and from which server.
    /// </summary>
    public interface ICatalogSettings
    {
        string File { get; }
        string Server { get; }
        string Username { get; }
        string Password { get; }
        int Port { get; }
        string Query { get; }
    }
}
