using System;
using System.IO;
using JalneLia.Models;
using NLog;

namespace JalneLia.DAL.Services
{
    /// <summary>
    /// Installs a package for the current user without running an installer (node property
    /// AlternateInstall = true).
    /// </summary>
    public static class PersonalInstallService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Copies the file under the package's IdentifyingFile name (else its own) into the install
        /// folder: the node's "InstallPath" property with environment variables
        /// expanded (where installation detection looks), else
        /// &lt;LocalApplicationData&gt;/Programs/&lt;node name&gt;. Existing files are overwritten, and
        /// InstallPath of the package is set to the folder.
        /// </summary>
        public static void Install(AppPackage i_Package, string i_BinaryFileName, string i_NodeName)
        {
            var installPath = i_Package.DbNode?.GetProperty("InstallPath", string.Empty);
            installPath = installPath.IsNotNullOrEmpty()
                ? Environment.ExpandEnvironmentVariables(installPath)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", i_NodeName);
            Directory.CreateDirectory(installPath);
            Logger.Debug($"  Personal install of ({i_BinaryFileName}) into ({installPath})");

            var targetName = i_Package.IdentifyingFile.IsNotNullOrEmpty() ? i_Package.IdentifyingFile : Path.GetFileName(i_BinaryFileName);
            File.Copy(i_BinaryFileName, Path.Combine(installPath, targetName), true);

            i_Package.InstallPath = installPath;
        }
    }
}
