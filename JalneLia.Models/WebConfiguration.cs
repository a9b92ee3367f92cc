using JalneLia.Models.Interfaces;

namespace JalneLia.Models
{
    /// <summary>
    /// Proxy settings; by default no proxy is used. Password holds the encrypted password.
    /// </summary>
    public class WebConfiguration : IWebConfiguration
    {
        public string ProxyServer { get; set; } = string.Empty;
        public int ProxyPort { get; set; } = -1;
        public bool BypassProxyOnLocal { get; set; } = true;
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
