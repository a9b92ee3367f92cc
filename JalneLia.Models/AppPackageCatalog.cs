using System.Collections.Generic;

namespace JalneLia.Models
{
    /// <summary>
    /// The products offered to this user, and those of them with an installed package.
    /// </summary>
    public class AppPackageCatalog
    {
        public List<ProductRemote> Apps { get; set; } = new List<ProductRemote>();

        public List<ProductRemote> InstalledApps { get; set; } = new List<ProductRemote>();
    }
}
