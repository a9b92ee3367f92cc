using System;
using JalneLia.Models;

namespace Updater.WPF.Utilities
{
    public static class SettingsKeyExtensions
    {
        /// <summary>
        /// The settings key of a package version, "&lt;identity&gt;-&lt;version&gt;" (identity normalized as
        /// for the other per-package keys); without a version, that of the download being installed.
        /// </summary>
        public static string ToSettingsKey(this AppPackage i_Package, Version i_Version = null)
        {
            return i_Package.Identity.NormalizeForKey() + "-" + (i_Version ?? i_Package.DownloadInfo?.Version);
        }
    }
}
