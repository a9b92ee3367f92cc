using JalneLia.Models.Interfaces;

namespace JalneLia.Models
{
    /// <summary>
    /// A server given by URL or folder. Port -1 stands for the default port of the URL's scheme.
    /// </summary>
    public class DefaultRemoteServer : IRemoteServer
    {
        public string Server { get; set; }
        public int Port { get; set; } = -1;
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
