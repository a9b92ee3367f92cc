using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using JalneLia.Models.Enums;
using JalneLia.Models.Interfaces;
using Microsoft.Win32;
using Models;
using NLog;

namespace JalneLia.Models
{
    /// <summary>
    /// Package helpers used by the data layer. Installation is detected from node properties:
    /// "IdentifyingFile" (file name in the install folder), the install folder from the registry
    /// value "InstallPath" of "InstallSearchRegistryKey"
    /// (e.g. HKEY_LOCAL_MACHINE\SOFTWARE\Vendor\App; Windows only) or else from "InstallPath"
    /// (environment variables expanded), and "VersionLocation" (a VersionLocationTypes name,
    /// default File) for the version read from the identifying file.
    /// </summary>
    public static class AppPackageExtensions
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The package's property for its download (else node, else ancestors), or i_Default.
        /// </summary>
        public static string TryGetProperty(this AppPackage i_Package, string i_Key, string i_Default)
        {
            return i_Package.DbNode == null ? i_Default : i_Package.DbNode.GetProperty(i_Key, i_Package.DownloadInfo, i_Default);
        }

        /// <summary>
        /// Detects the installation again and moves the package to the state that follows from
        /// it and the node's downloads.
        /// </summary>
        public static void RefreshInstalledStatus(this AppPackage i_Package, Node i_UpdateNode)
        {
            try
            {
                DetectInstallation(i_Package, i_UpdateNode);
                var downloads = i_UpdateNode.AccessibleDownloadInfos.ToList();
                i_Package.UpdateStatus(i_UpdateNode.Name, downloads.Any() ? downloads : i_UpdateNode.DownloadInfos.ToList());
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Could not refresh the installed status of " + i_Package.Identity);
                i_Package.ErrorStateMessage = ex.Message;
                i_Package.UpdateStatus(ProductStates.Unknown);
            }
        }

        /// <summary>
        /// Adds a package for the node (identity = node name) unless the product has one already.
        /// </summary>
        public static void AddPackage(this ProductRemote i_ProductRemote, Node i_Node)
        {
            if (i_ProductRemote.Packages.Any(i_X => i_X.Identity == i_Node.Name))
            {
                return;
            }

            var package = new AppPackage
            {
                Identity = i_Node.Name,
                DisplayName = i_Node.GetLocalizedProperty("ProductName", i_Node.Name),
                IdentifyingFile = i_Node.GetProperty("IdentifyingFile", string.Empty),
                Icon = i_Node.GetProperty("ProductIcon", string.Empty),
                DbNode = i_Node
            };
            DetectInstallation(package, i_Node);
            i_ProductRemote.Packages.Add(package);
        }

        /// <summary>
        /// Turns any character other than a letter, digit, '-', '_' or '.' into '_'.
        /// </summary>
        public static string NormalizeForKey(this string i_Value)
        {
            var builder = new StringBuilder(i_Value.Length);
            foreach (var c in i_Value)
            {
                builder.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_');
            }
            return builder.ToString();
        }

        /// <summary>
        /// The program of a command line, without its arguments and quotes.
        /// </summary>
        public static string FileStripArguments(this string i_CommandLine)
        {
            var program = i_CommandLine.Trim().SplitArguments().FirstOrDefault() ?? string.Empty;
            return program.Trim('"', '\'');
        }

        /// <summary>
        /// Whether the download is complete in the cache: the file (or every binary of the
        /// manifest) exists and the total size equals RemoteSize (0 = unknown never counts).
        /// </summary>
        public static bool CheckIsInCache(this IRemoteFile i_File, DownloadInfo i_DownloadInfo)
        {
            if (i_DownloadInfo.RemoteSize == 0)
            {
                return false;
            }

            var files = i_File.Manifest != null
                ? i_File.Manifest.Binaries.Select(i_X => i_X.LocalLocation).ToList()
                : new[] { i_File.LocalLocation }.ToList();

            if (!files.Any() || files.Any(i_X => i_X.IsNullOrEmpty() || !File.Exists(i_X)))
            {
                return false;
            }

            return files.Sum(i_X => new FileInfo(i_X).Length) == i_DownloadInfo.RemoteSize;
        }

        private static void DetectInstallation(AppPackage i_Package, Node i_Node)
        {
            var identifyingFile = i_Node.GetProperty("IdentifyingFile", i_Package.IdentifyingFile);
            var installPath = FindInstallPath(i_Node);
            var file = installPath.IsNotNullOrEmpty() && identifyingFile.IsNotNullOrEmpty() ? Path.Combine(installPath, identifyingFile) : null;

            if (file == null || !File.Exists(file))
            {
                i_Package.IsInstalled = false;
                i_Package.InstalledVersion = null;
                return;
            }

            var location = i_Node.GetProperty("VersionLocation", string.Empty).ToEnum(VersionLocationTypes.File);
            i_Package.IdentifyingFile = identifyingFile;
            i_Package.InstallPath = installPath;
            i_Package.IsInstalled = true;
            i_Package.InstalledVersion = FileVersionInfo.GetVersionInfo(file).ToVersion(location) ?? new Version();
            Logger.Trace($"Found {i_Package.Identity} {i_Package.InstalledVersion} in {installPath}");
        }

        private static string FindInstallPath(Node i_Node)
        {
            var registryKey = i_Node.GetProperty("InstallSearchRegistryKey", string.Empty);
            if (registryKey.IsNotNullOrEmpty() && OperatingSystem.IsWindows())
            {
                try
                {
                    var path = Registry.GetValue(registryKey, "InstallPath", null) as string;
                    if (path.IsNotNullOrEmpty())
                    {
                        return path;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Could not read registry key " + registryKey);
                }
            }

            var installPath = i_Node.GetProperty("InstallPath", string.Empty);
            return installPath.IsNotNullOrEmpty() ? Environment.ExpandEnvironmentVariables(installPath) : null;
        }
    }
}
