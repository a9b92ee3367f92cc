namespace JalneLia.Models.Interfaces
{
    /// <summary>
    /// Proxy settings for web transfers; an empty ProxyServer means no proxy. Password is kept
    /// encrypted.
    /// </summary>
    public interface IWebConfiguration
    {
        string ProxyServer { get; }
        int ProxyPort { get; }
        bool BypassProxyOnLocal { get; }
        string Username { get; }
        string Password { get; }
    }
}
