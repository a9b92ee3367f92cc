/*
 * Tests AppPackage state, status reverting, release notes and the uninstall check against small
 * node trees built in code. The Build helpers create nodes with download entries and typed
 * properties, and link a child to its parent on both sides. Build.Package wraps a node in a
 * package whose current download is the node's first one. A null installed version means the
 * package is not installed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalneLia.Models;
using JalneLia.Models.Properties;
using Models;
using Xunit;

namespace JalneLia.Tests
{
    /// <summary>Small catalog fixtures shared by the model tests.</summary>
    internal static class Build
    {
        public static DownloadInfo Download(string i_Version, string i_Location = null, long i_Size = 0, bool i_Baseline = true, string i_Checksum = null)
        {
            // The default location includes the version, so each download of a node gets its own
            // URL.
            return new DownloadInfo { RemoteVersion = i_Version, RemoteLocation = i_Location ?? "http://127.0.0.1/app/" + i_Version + "/setup.exe", RemoteSize = i_Size, IsaBaseLine = i_Baseline, Checksum = i_Checksum };
        }

        public static Node Node(string i_Name, params DownloadInfo[] i_Downloads)
        {
            var node = new Node { Name = i_Name, Guid = Guid.NewGuid() };
            node.MetaData.DownloadInfos.AddRange(i_Downloads);
            return node;
        }

        public static Node With(this Node i_Node, string i_Key, string i_Value, Type i_Type = null)
        {
            i_Node.Properties[i_Key] = new PropertyValue { Value = i_Value, Type = i_Type };
            return i_Node;
        }

        public static Node Under(this Node i_Child, Node i_Parent)
        {
            i_Parent.Children.Add(i_Child);
            // Both links are set: the parent's Children list and the child's _ParentNode, so code
            // walking either up or down the tree finds the other.
            i_Child._ParentNode = i_Parent;
            return i_Child;
        }

        public static AppPackage Package(Node i_Node, string i_Installed = null, string i_DisplayName = null)
        {
            return new AppPackage
            {
                Identity = i_Node.Name,
                DisplayName = i_DisplayName ?? i_Node.Name,
                DbNode = i_Node,
                DownloadInfo = i_Node.DownloadInfos.FirstOrDefault(),
                IsInstalled = i_Installed != null,
                InstalledVersion = i_Installed == null ? null : new Version(i_Installed)
            };
        }
    }

    public class AppPackageTests
    {
        /// <summary>
        /// Columns are the installed version, the bytes already in the local file for the 2.0
        /// download (-1 for no file), the offline flag, and the expected state. A 4-byte file
        /// matches RemoteSize 4, giving ReadyForInstall, while 3 bytes counts as incomplete.
        /// Offline, even a complete file gives InstallAvailable.
        /// </summary>
        [Theory]
        [InlineData(null, -1, false, ProductStates.InstallAvailable)]
        [InlineData(null, 4, false, ProductStates.ReadyForInstall)]
        [InlineData(null, 3, false, ProductStates.InstallAvailable)]
        [InlineData(null, 4, true, ProductStates.InstallAvailable)]
        [InlineData("2.0", -1, false, ProductStates.UpToDate)]
        [InlineData("1.0", -1, false, ProductStates.UpdateAvailable)]
        [InlineData("1.0", 4, false, ProductStates.ReadyForInstall)]
        public void UpdateStatus_FollowsInstalledVersionAndDownloadCache(string i_Installed, int i_CachedBytes, bool i_Offline, ProductStates i_Expected)
        {
            // A unique name gives each run its own local download path, so cached files from other
            // cases or runs cannot change the result.
            var nodeName = "UpdateStatus" + Guid.NewGuid().ToString("N");
            var node = Build.Node(nodeName, Build.Download("2.0", i_Size: 4), Build.Download("1.0", i_Size: 4));
            var package = Build.Package(node, i_Installed);
            // This is the local path of the first download, 2.0, which is the package's current
            // download.
            var local = node.DownloadInfos.First().ToRemoteFile(nodeName).LocalLocation;
            try
            {
                if (i_CachedBytes >= 0)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(local));
                    File.WriteAllBytes(local, new byte[i_CachedBytes]);
                }

                package.UpdateStatus(nodeName, node.DownloadInfos.ToList(), i_Offline);

                Assert.Equal(i_Expected, package.State);
            }
            finally
            {
                File.Delete(local);
            }
        }

        [Fact]
        public void RevertStatus_RestoresTheStateBeforeTheLastChange()
        {
            // Two changes are made, so the revert can be checked to go back one step (to
            // UpdateAvailable) and not to the initial state.
            var package = Build.Package(Build.Node("Revert", Build.Download("1.0")));
            package.UpdateStatus(ProductStates.UpdateAvailable);
            package.UpdateStatus(ProductStates.Downloading);

            package.RevertStatus();

            Assert.Equal(ProductStates.UpdateAvailable, package.State);
        }

        [Fact]
        public void ReleaseNotes_TakeTheDownloadsNotesElseTheDefaultAndReplaceTokens()
        {
            // The root carries notes of its own, yet the download's notes win. The
            // doubled-backslash n in them becomes Environment.NewLine, and the two tokens are
            // replaced by the resource texts.
            var root = Build.Node("Root").With("RemoteReleaseNotes", "root notes");
            var node = Build.Node("Notes", Build.Download("1.0")).Under(root);
            var package = Build.Package(node);
            package.DownloadInfo.Properties["RemoteReleaseNotes"] = new PropertyValue { Value = "{FULL_RELEASE_NOTES}\\\\n{PARTIAL_RELEASE_NOTES}" };

            Assert.Equal(Resources.FullBuildReleaseNotes + Environment.NewLine + Resources.PartialBuildReleaseNotes, package.ReleaseNotes);
            // A download without notes falls back to the full-build resource text.
            Assert.Equal(Resources.FullBuildReleaseNotes, Build.Package(Build.Node("Plain", Build.Download("1.0"))).ReleaseNotes);
        }

        [Theory]
        [InlineData("1.0", "uninstall.exe /q", true)]
        [InlineData(null, "uninstall.exe /q", false)]
        [InlineData("1.0", "", false)]
        public void HasUninstallCommand_NeedsCommandAndInstallation(string i_Installed, string i_Command, bool i_Expected)
        {
            // An uninstall command counts only with an installed version and non-empty command
            // text; either one missing gives false.
            var package = Build.Package(Build.Node("Uninstall", Build.Download("1.0")), i_Installed);
            package.DownloadInfo.LocalUninstallCommand = i_Command;

            Assert.Equal(i_Expected, package.HasUninstallCommand);
        }
    }
}
