namespace JalneLia.Models.Interfaces
{
    /// <summary>
    /// A server files are fetched from: a URL or a folder, with optional credentials.
    /// </summary>
    public interface IRemoteServer
    {
        string Server { get; }
        int Port { get; }
        string Username { get; }
        string Password { get; }
    }
}
