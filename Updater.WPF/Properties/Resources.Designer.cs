// Strongly typed access to Resources.resx, as Visual Studio's PublicResXFileCodeGenerator writes it (kept in
// source because the WPF markup compiler's temporary assembly does not see build-generated code).
using System.Globalization;
using System.Resources;

namespace Updater.WPF.Properties
{
    public class Resources
    {
        private static ResourceManager _resourceManager;

        public static ResourceManager ResourceManager
        {
            get { return _resourceManager ??= new ResourceManager("Updater.WPF.Properties.Resources", typeof(Resources).Assembly); }
        }

        public static CultureInfo Culture { get; set; }

        /// <summary>Refresh and try again.</summary>
        public static string InstallService_InstallPackage_Refresh_and_try_again => ResourceManager.GetString("InstallService_InstallPackage_Refresh_and_try_again", Culture);

        /// <summary>INSTALLED DATE</summary>
        public static string VersionInfoWindowViewModel_Selected_INSTALLED_DATE => ResourceManager.GetString("VersionInfoWindowViewModel_Selected_INSTALLED_DATE", Culture);

        /// <summary>RELEASE DATE</summary>
        public static string VersionInfo_ReleaseDate => ResourceManager.GetString("VersionInfo_ReleaseDate", Culture);

        /// <summary>{0} unique domains</summary>
        public static string UrlAuditWindow_Summary_DomainsOnly => ResourceManager.GetString("UrlAuditWindow_Summary_DomainsOnly", Culture);

        /// <summary>{0} URLs, {1} unique domains</summary>
        public static string UrlAuditWindow_Summary_Full => ResourceManager.GetString("UrlAuditWindow_Summary_Full", Culture);

        /// <summary>Product</summary>
        public static string UrlAuditWindow_Header_Product => ResourceManager.GetString("UrlAuditWindow_Header_Product", Culture);

        /// <summary>Version</summary>
        public static string UrlAuditWindow_Header_Version => ResourceManager.GetString("UrlAuditWindow_Header_Version", Culture);

        /// <summary>Type</summary>
        public static string UrlAuditWindow_Header_Type => ResourceManager.GetString("UrlAuditWindow_Header_Type", Culture);

        /// <summary>URL</summary>
        public static string UrlAuditWindow_Header_Url => ResourceManager.GetString("UrlAuditWindow_Header_Url", Culture);

        /// <summary>Domain</summary>
        public static string UrlAuditWindow_Header_Domain => ResourceManager.GetString("UrlAuditWindow_Header_Domain", Culture);

        /// <summary>CSV files (*.csv)|*.csv|All files (*.*)|*.*</summary>
        public static string UrlAuditWindow_CsvFileFilter => ResourceManager.GetString("UrlAuditWindow_CsvFileFilter", Culture);
    }
}
