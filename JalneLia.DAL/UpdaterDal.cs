/*
 * Builds and maintains the updater's package catalog and carries out the actions on its packages.
 * InitializeAppPackageCatalog sets up CatalogManager with retries, generates a catalog and passes
 * it to GetUpdates. GetUpdates matches each package to catalog nodes to choose its download,
 * status and alternative versions. After that, a background prerequisite check is started with a
 * token source that is kept between refreshes. The _IsOffline flag set during initialization later
 * affects GetUpdates and GetAccessibleNodes. Downloads copy files from a file share, and
 * cancellation looks up per-download entries keyed by DownloadInfo. Launch, install and uninstall
 * build process command lines by substituting tokens, and installing reads the local file that a
 * download produced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Cannoli.UniversalSettings;
using JalneLia.DAL.Helpers;
using JalneLia.DAL.Interfaces;
using JalneLia.DAL.Models;
using JalneLia.DAL.Services;
using JalneLia.Models;
using JalneLia.Models.Enums;
using JalneLia.Models.Helpers;
using JalneLia.Models.Interfaces;
using JalneLia.Models.Properties;
using Microsoft.Win32;
using Models;
using NLog;
using Pri.LongPath;
using DownloadPacket = JalneLia.DAL.Models.DownloadPacket;
using File = Pri.LongPath.File;
using Path = Pri.LongPath.Path;
using Directory = Pri.LongPath.Directory;


namespace JalneLia.DAL
{
    public partial class UpdaterDal : IUpdaterDal
    {
        private const int ERROR_SHARING_VIOLATION = 32;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Timer packets kept per download, keyed by DownloadInfo. DownloadCancelUpdate disposes
        /// the timer of a cancelled package and removes its entry, so DownloadInfo key equality
        /// decides which entry it finds.
        /// </summary>
        private readonly Dictionary<DownloadInfo, DownloadPacket> _downloadTimers =
            new Dictionary<DownloadInfo, DownloadPacket>();

        /// <summary>
        /// Set from the caller's flag in InitializeAppPackageCatalog and forced to true when that
        /// method fails. When true, GetAccessibleNodes returns an empty list, and GetUpdates passes
        /// the flag into every package status update.
        /// </summary>
        private bool _IsOffline;
        /// <summary>
        /// Handle of the prerequisite check task started after the last successful refresh. It is
        /// handed back to PackageVersionRangeService.ProcessInitialize on the next refresh,
        /// together with the current token source.
        /// </summary>
        private Task _backgroundPrerequisiteCheck;

        /// <summary>
        /// Replaced on every refresh by the token source that ProcessInitialize returns. The new
        /// background check observes the token of that returned source.
        /// </summary>
        private CancellationTokenSource _backgroundPrerequisiteCheckCancellationTokenSource =
            new CancellationTokenSource();


        /// <summary>
        /// One cancellation source per download, keyed by DownloadInfo. DownloadCancelUpdate reads
        /// it with the indexer, so cancelling a package that has no entry throws
        /// KeyNotFoundException there; that method's catch absorbs it.
        /// </summary>
        private readonly Dictionary<DownloadInfo, CancellationTokenSource> _cancellationTokenSources =
            new Dictionary<DownloadInfo, CancellationTokenSource>();


        /// <summary>
        /// The HttpService built here from the web configuration is the one later passed to
        /// CatalogManager.Initialize to fetch the catalog file.
        /// </summary>
        public UpdaterDal(ICatalogManager i_CatalogManager, IWebConfiguration i_WebConfiguration) { CatalogManager = i_CatalogManager; HttpService = new HttpService(i_WebConfiguration); }
        public ICatalogManager CatalogManager { get; set; }
        public HttpService HttpService { get; set; }


        /// <summary>
        /// Shows the window, awaits the body and closes the window in finally. The window therefore
        /// closes even when the body throws, and the exception still reaches the caller.
        /// </summary>
        public static async Task RunWithTerminateWindowAsync(IProcessTerminateWindow i_Window, Func<Task> i_BodyAsync)
        {
            i_Window.Show();
            try
            {
                await i_BodyAsync();
            }
            finally
            {
                i_Window.Close();
            }
        }

        #region Database / Catalog & Updates

        /// <summary>
        ///     Downloads, decompresses, and builds local database. Starts the preREquisites chain as well
        /// </summary>
        /// <typeparam name="TDatabaseType">Type of database that will be serialized</typeparam>
        /// <param name="i_AccessKeys">The names of the access keys</param>
        /// <param name="i_UpdateCatalogUrl">Update Catalog URL</param>
        /// <param name="i_IsOffline">If we are to act like this machine is disconnected</param>
        /// <param name="i_CatalogFile">The catalog filename to be using</param>
        /// <returns>Returns AppPackageCatalog</returns>
        public async Task<AppPackageCatalog> InitializeAppPackageCatalog<TDatabaseType>(
            AccessKeyLocker i_AccessKeys,
            string i_UpdateCatalogUrl,
            bool i_IsOffline,
            string i_CatalogFile = null)
            where TDatabaseType : IUpdaterDatabase, new()
        {
            Logger.Debug("Begin process of refreshing database with access keys");
            // A missing URL returns null before any state changes, so _IsOffline and the current
            // database are left as they were.
            if (string.IsNullOrEmpty(i_UpdateCatalogUrl))
            {
                Logger.Error("Catalog URL is null or empty. Cannot initialize catalog.");
                return null;
            }
            _IsOffline = i_IsOffline;

            // Allows six Initialize attempts in total. The counter is checked before it is
            // incremented: attempts run with the counter at 0, 1, 2, 3 and 4, each followed by a
            // 2-second delay, and the sixth attempt, made with the counter at 5, returns null if
            // it fails.
            var retryCounterMax = 5;
            var retryCounter = 0;
            // Dispose existing database first to release file locks before refresh
            CatalogManager.UpdateManger?.Dispose();

            try
            {
                // The loop is entered only while the manager or its Database is null. If a
                // database is still attached after the Dispose call, no Initialize happens and
                // that database is used as it is.
                while (CatalogManager.UpdateManger?.Database == null)
                {
                    // The remote file name and the local AppData copy both come from
                    // GetCatalogFilename, and the query string also comes from the selected
                    // catalog. Changing the catalog setting therefore changes the server file, the
                    // local cache file and the query together.
                    await CatalogManager.Initialize<TDatabaseType>(HttpService,
                        new DefaultRemoteFile
                        {
                            File = GetCatalogFilename(i_CatalogFile),
                            Server = new DefaultRemoteServer { Server = i_UpdateCatalogUrl },
                            LocalLocation = JalneLia.Models.ClrExtensions.ToAppDataFilename(GetCatalogFilename(i_CatalogFile)),
                            Query = GetCatalogQueryString()
                        });

                    // Let the database return. It might take a second..
                    if (CatalogManager.UpdateManger?.Database != null)
                    {
                        break;
                    }

                    // if we hit our max retry, get out
                    if (retryCounter >= retryCounterMax)
                    {
                        return null;
                    }

                    retryCounter++;

                    await Task.Delay(TimeSpan.FromSeconds(2));
                }

                AppPackageCatalog appCatalog = null;
                if (CatalogManager.UpdateManger?.Database != null)
                {
                    // Catalog generation and the update check run on a thread-pool thread.
                    // appCatalog is assigned inside the lambda and read only after the await, so
                    // the value is complete when it is used.
                    await Task.Run(() =>
                    {
                        AppPackageService appPackageService = new AppPackageService();
                        Logger.Trace(" Generating catalog");
                        var catalog = appPackageService.Generate(CatalogManager.UpdateManger, i_AccessKeys);
                        Logger.Trace(" Checking for updates");
                        appCatalog = GetUpdates(catalog, i_AccessKeys);
                        Logger.Trace(" Check complete");
                    });
                    // PreRequisite check
                    _backgroundPrerequisiteCheckCancellationTokenSource =
                        await PackageVersionRangeService.ProcessInitialize(_backgroundPrerequisiteCheck,
                            _backgroundPrerequisiteCheckCancellationTokenSource);
                    // ProcessInitialize receives the previous task and token source and returns
                    // the source to use now. Process is then started with that source's token. Its
                    // task is stored but not awaited, so the check keeps running after the catalog
                    // is returned.
                    _backgroundPrerequisiteCheck =
                        PackageVersionRangeService.Process(appCatalog,
                            _backgroundPrerequisiteCheckCancellationTokenSource.Token);
                }

                Logger.Debug("Complete process of refreshing database ");
                return appCatalog;
            }
            catch (Exception ex)
            {
                // Every failure in this method ends here, including failures from generation and
                // GetUpdates. The method marks itself offline, so later GetAccessibleNodes calls
                // return nothing, and it returns null like the other failure paths.
                Logger.Error(ex, "Could not successfully download configurations or databases");
                _IsOffline = true;
                return null;
            }
        }

        /// <summary>
        /// Changes the given catalog in place and returns the same object. For every package it
        /// visits the catalog nodes whose Name equals the package Identity and that have available
        /// downloads, filling in the node, icon, subscription, baseline, chosen DownloadInfo,
        /// status and OtherDownloads. It then sorts each product's packages, activates the latest
        /// one and removes products that have no packages. It requires CatalogManager.UpdateManger
        /// to be set.
        /// </summary>
        public AppPackageCatalog
            GetUpdates(AppPackageCatalog i_LocalPackageCatalog,
                AccessKeyLocker i_AccessKey)
        {
            // All nodes are fetched once and reused for every package of every product.
            var nodes = CatalogManager.UpdateManger.GetAllNodes();
            var invalidAppPackages = new List<ProductRemote>();
            foreach (var productRemote in i_LocalPackageCatalog.Apps)
            {
                foreach (var activePackage in productRemote.Packages)
                {
                    try
                    {
                        // Condition: We evaluate for nodes that are available and match the name of the package.
                        // Result: Records that fail, either have a download not available for the registered accesskey (parent key) 
                        //                               or the database node doesnt exist. (p[ackage withouth a node is pointless - demote)
                        foreach (var node in nodes.TraverseNodes(i_Node =>
                                     i_Node.Name == activePackage.Identity && i_Node.HasAvailableDownloads))
                        {
                            // When several nodes match the same identity, each iteration
                            // overwrites these fields, so the last matching node decides the
                            // package's final state.
                            activePackage.DbNode = node;
                            activePackage.Icon = node.GetProperty("ProductIcon", string.Empty);
                            // Read from the "NotificationSubscriptions" section under
                            // "Subscription-" plus the normalized identity. As a nullable bool, it
                            // stays null when the key was never stored.
                            activePackage.SubscribeToNotifications =
                                Settings.Get<bool?>("NotificationSubscriptions",
                                    "Subscription-" + activePackage.Identity.NormalizeForKey());
                            try
                            {
                                #region Condition: Get the DownloadInfo from the node

                                // Side Affect: set the baseline download to the property
                                activePackage.BaselineDownloadInfo = node.AccessibleBaseline;


                                // Our default will be baseline.  We will switch it if needed
                                var possibleUpdate = node.AccessibleBaseline;

                                // Condition: If app is installed
                                // Result: Search available downloadinfos for the latest one.  on fail, assign the installed version so status is up to date
                                if (activePackage.IsInstalled)
                                {
                                    // Example: installed 1.0 with baseline 2.0 chooses the
                                    // baseline. Installed 2.5 with baseline 2.0 chooses the first
                                    // accessible download above 2.5 in list order, which need not
                                    // be the highest, or null if there is none.
                                    possibleUpdate = activePackage.InstalledVersion <
                                                     node.AccessibleBaseline?.Version
                                        ? node.AccessibleBaseline
                                        : node.AccessibleDownloadInfos.FirstOrDefault(i_Y =>
                                            i_Y.Version > activePackage.InstalledVersion);

                                    // The Contains check adds a product to InstalledApps once,
                                    // even when several of its packages are installed.
                                    if (!i_LocalPackageCatalog.InstalledApps.Contains(productRemote))
                                    {
                                        i_LocalPackageCatalog.InstalledApps.Add(productRemote);
                                    }
                                }

                                #endregion

                                // Condition: is this update newer
                                // Result: Set the possibleupdate to the download info
                                // Side Affect: on al failures, we need to assign the installed version to complete the update status process
                                activePackage.DownloadInfo = possibleUpdate == null
                                    ? node.AccessibleDownloadInfos.FirstOrDefault(i_X =>
                                        i_X.Version == activePackage.InstalledVersion)
                                    : NodeToDownloadInfo(node, possibleUpdate, activePackage);

                                // Condition: the downloadinfo is invalid.  User has no baseline.  Incomplete database or node
                                // Result: WARN - Assign the installed version and register all downloads as registered (to allow them to see them in the second)
                                if (activePackage.DownloadInfo == null)
                                {
                                    // Reached when no newer download and no download matching the
                                    // installed version were found, or when NodeToDownloadInfo
                                    // returned null after a failure.
                                    Logger.Warn(
                                        $"DownloadInfo was not set on {productRemote.Name} node: {activePackage?.DbNode.Name} Version: {activePackage.InstalledVersion}: Accessibles = {node.AccessibleDownloadInfos?.Count()} Latest accessible version : {node.AccessibleDownloadInfos?.FirstOrDefault()?.Version}");
                                    // The placeholder is built from the installed version and the
                                    // identifying file, dated now, and parented to the node's
                                    // parent. The package therefore keeps a DownloadInfo, and the
                                    // status update below has something to work with.
                                    activePackage.DownloadInfo = new DownloadInfo
                                    {
                                        RemoteVersion = activePackage.InstalledVersion.ToString(),
                                        DisplayName = activePackage.DisplayName,
                                        RemoteDate = DateTime.Now.ToString(),
                                        LocalFilename = activePackage.IdentifyingFile,
                                        //Condition: Update the parent guid to the corresponding productRemote node. default will be the first node matched
                                        ParentGuid = node._ParentNode.Guid
                                    };
                                }

                                // A missing baseline is only logged. Status and OtherDownloads are
                                // still computed for this node.
                                if (node.AccessibleBaseline == null)
                                {
                                    Logger.Error("No valid baseline found for update (" + node.Name + ":" + node.AccessibleDownloadInfos.FirstOrDefault()?.RemoteVersion + ")");
                                }

                                // Side Affect: This updates our status post download
                                activePackage.UpdateStatus(node.Name, node.AccessibleDownloadInfos.ToList(),
                                    _IsOffline);
                                Logger.Trace("Adding other potential downloads");
                                // Alternative versions are collected only for installed packages.
                                // A package that is not installed keeps whatever OtherDownloads it
                                // already had.
                                if (activePackage.InstalledVersion != null)
                                {
                                    // Three groups are combined: newer baselines, any version
                                    // between the installed version and the baseline, and older
                                    // baselines. Example: installed 1.0 and baseline 3.0, with
                                    // downloads 3.0 (baseline), 2.0 (baseline), 2.5 and 0.9
                                    // (baseline), gives {3.0, 2.0}, then {2.0, 2.5}, then {0.9}.
                                    activePackage.OtherDownloads = node.AccessibleDownloadInfos.Where(i_X =>
                                        i_X.Version > activePackage.InstalledVersion && i_X.IsaBaseLine).Select(i_OtherDownload => NodeToDownloadInfo(node, i_OtherDownload, null)).ToList();
                                    activePackage.OtherDownloads.AddRange(node.AccessibleDownloadInfos.Where(i_X =>
                                        i_X.Version > activePackage.InstalledVersion &&
                                        i_X.Version < node.AccessibleBaseline?.Version).Select(i_OtherDownload => NodeToDownloadInfo(node, i_OtherDownload, null)));
                                    activePackage.OtherDownloads.AddRange(node.AccessibleDownloadInfos.Where(i_X =>
                                        i_X.Version < activePackage.InstalledVersion && i_X.IsaBaseLine).Select(i_OtherDownload => NodeToDownloadInfo(node, i_OtherDownload, null)));
                                    // With a null package, NodeToDownloadInfo returns the object
                                    // it was given. A download that falls in two groups, such as
                                    // 2.0 in the example above, is therefore the same object
                                    // twice, and Distinct keeps only one.
                                    activePackage.OtherDownloads = activePackage.OtherDownloads.Distinct().ToList();

                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure while handling one node leaves that package at
                                // Unknown. Processing continues with the next matching node and
                                // the other packages.
                                Logger.Error(ex);
                                activePackage.UpdateStatus(ProductStates.Unknown);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // This catch covers the node traversal and the settings lookup. The error
                        // is logged and the next package is processed.
                        Logger.Error(ex);
                    }
                }

                // Condition: If the product has no packages
                // Result: Move product to the demotion bucket
                try
                {
                    // Products without packages are only collected here and are removed from Apps
                    // after the loop over Apps has finished.
                    if (!productRemote.Packages.Any())
                    {
                        invalidAppPackages.Add(productRemote);
                    }
                    else
                    {
                        // Condition: Sort the products based on the downloadInfo or the installedversion if there is no download
                        productRemote.Packages = productRemote.Packages.OrderByDescending(i_X =>
                            i_X.DownloadInfo != null ? i_X.DownloadInfo.Version : i_X.InstalledVersion).ToList();


                        // Side Affect: Set the latest to active
                        productRemote.LatestPackage.IsActive = true;
                        //SideAffect:  Resolve the ConvergedPackages to update status accordingly
                        productRemote.ResolveConvergedPackages();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                // True when more than one package is installed, or when the single installed
                // package is not LatestPackage. Example: only 2.0 installed while 3.0 is latest
                // gives true.
                if (productRemote.Packages.Any())
                {
                    productRemote.AreOtherVersionsActive = productRemote.InstalledPackages.Count > 1 ||
                                                           (productRemote.InstalledPackages.Any() &&
                                                            productRemote.InstalledPackages.First() !=
                                                            productRemote.LatestPackage);
                }
            }

            //Note: Not sure why this is done like this. I assume because you cannot iterate and delete at the same time, but could be wrong
            foreach (var invalidAppPackage in invalidAppPackages)
            {
                // Removal happens after the loop over Apps has ended, so the collection is not
                // changed while it is being enumerated.
                i_LocalPackageCatalog.Apps.Remove(invalidAppPackage);
            }

            // The argument object itself is returned, changed in place.
            return i_LocalPackageCatalog;
        }

        /// <summary>
        /// First adds to the product every node whose name starts with the product name, ignoring
        /// case, and that has downloads and an InstallSearchRegistryKey property. Each package is
        /// then matched by exact identity. Unlike GetUpdates, it uses the full DownloadInfos and
        /// Baseline instead of the accessible ones, and it always passes offline as false.
        /// </summary>
        public void GetKeyLessUpdates(ProductRemote i_ProductRemote)
        {
            // Condition: Packages must be able to be identified by registry
            // Result:  All packages with a registrykey get the product remote attached.  Then all packages get install status updated
            foreach (var node in CatalogManager.UpdateManger.GetAllNodes().TraverseNodes(i_X => i_X.Name.StartsWith(i_ProductRemote.Name, StringComparison.InvariantCultureIgnoreCase))
                         .Where(i_X => i_X.HasAnyAvailableDownloads && i_X.HasProperty("InstallSearchRegistryKey"))) i_ProductRemote.AddPackage(node);

            // We will only install products if identified on the machine
            foreach (var appPackage in i_ProductRemote.Packages)
                foreach (var node in CatalogManager.UpdateManger.GetAllNodes().TraverseNodes(i_Node => i_Node.Name == appPackage.Identity && i_Node.HasAnyAvailableDownloads))
                {
                    appPackage.DbNode = node;
                    appPackage.BaselineDownloadInfo = node.Baseline;
                    DownloadInfo downloadInfo;
                    // A package that is not installed takes the first download in node order.
                    if (!appPackage.IsInstalled) downloadInfo = node.DownloadInfos.FirstOrDefault();
                    // Condition: Is Package installed validate if we have any newer downloads on the remote
                    else
                        downloadInfo = node.DownloadInfos
                            .FirstOrDefault(
                                i_Y =>
                                    i_Y.Version >
                                    appPackage
                                        .InstalledVersion); // Condition: Is Package installed then see if there is a newer download
                    // Result: If no downloadinfo is found, GetUpdates didnt get update, THEn we should install the latest
                    if (downloadInfo == null)
                    {
                        // Side Affect:  Result of downloadinfo, we assign the installed version because we didnt receive model from GetUpdate AND chances are, getUpdates will
                        // be the default one from now on because this IS A LAST RESORT
                        appPackage.DownloadInfo = node.DownloadInfos.FirstOrDefault(i_X =>
                            i_X.Version == appPackage.InstalledVersion);
                        // No candidate download was found, either because the package is not
                        // installed and the node has no downloads, or because it is installed and
                        // nothing is newer. DownloadInfo becomes the entry matching the installed
                        // version, which can be null, and the status is set to NotInstalled in
                        // both cases.
                        appPackage.UpdateStatus(
                            ProductStates.NotInstalled); // Bottom fall: switch from unknown state to not installed
                    }
                    else
                    {
                        appPackage.DownloadInfo =
                            NodeToDownloadInfo(node, downloadInfo,
                                appPackage); // Result did provide download model, so resulting in another update
                        // A candidate was found, so the DownloadInfo is prepared by
                        // NodeToDownloadInfo and the status is computed from the node's full
                        // download list.
                        appPackage.UpdateStatus(node.Name, node.DownloadInfos.ToList(), false);
                    }

                    // Condition: if the appPackage is not installed, GetUpdates will be last resort and that means the downloadInfo will be the default one here
                    // Result: Warn if there is an issue
                    if (appPackage.DownloadInfo == null) Logger.Warn("DownloadInfo was not set on " + appPackage.Identity);
                    // Condition: If the package is installed, Everything we pull from GetUpdate is version thats greater than what we have on the box?
                    // Result: Store these in the OtherDownloads

                    if (appPackage.InstalledVersion != null)
                    {
                        // Uses the same three-group construction as GetUpdates, newer baselines,
                        // versions between the installed version and the baseline, and older
                        // baselines, but over the full download list and Baseline.
                        appPackage.OtherDownloads = node.DownloadInfos.Where(i_X =>
                            i_X.Version > appPackage.InstalledVersion && i_X.IsaBaseLine).Select(i_OtherDownload => NodeToDownloadInfo(node, i_OtherDownload, null)).ToList();
                        appPackage.OtherDownloads.AddRange(node.DownloadInfos.Where(i_X =>
                            i_X.Version > appPackage.InstalledVersion && i_X.Version < node.Baseline.Version).Select(i_OtherDownload => NodeToDownloadInfo(node, i_OtherDownload, null)));
                        appPackage.OtherDownloads.AddRange(node.DownloadInfos.Where(i_X =>
                            i_X.Version < appPackage.InstalledVersion && i_X.IsaBaseLine).Select(i_OtherDownload => NodeToDownloadInfo(node, i_OtherDownload, null)));
                        appPackage.OtherDownloads = appPackage.OtherDownloads.Distinct().ToList();
                    }

                    // The icon is set after the download choice, from the last matching node.
                    appPackage.Icon = node.GetProperty("ProductIcon", string.Empty);
                }
        }

        /// <summary>
        ///     Gets the nodes that are accessible with the given access key
        /// </summary>
        /// <param name="i_AccessKey">Access key used to filter the nodes</param>
        /// <returns></returns>
        public IEnumerable<Node> GetAccessibleNodes(string i_AccessKey)
        {
            // When offline, an empty list is returned without touching the manager. Otherwise the
            // node query is filtered by AccessKeyLocker.AccessKey together with the given key.
            return _IsOffline
                ? new List<Node>()
                : CatalogManager.UpdateManger.GetAllNodes(AccessKeyLocker.AccessKey, i_AccessKey);
        }

        #endregion

        #region Downloading

        // from URL or UNC...
        /// <summary>
        ///     Downloads the remote AppPackage to the local machine.  This will dynamically switch between local (lan) or remote
        ///     (web) download depending on the model url (uri/filename)
        /// </summary>
        /// <param name="i_Package">AppPackage</param>
        /// <param name="i_BusyAction">Action to perform when busy (true busy, false not busy)</param>
        /// <param name="i_OptionalTargetFilename">Name of the file downloaded</param>
        /// <param name="i_CompletionState">ProductState to set after downloading it completed</param>
        public async Task DownloadUpdate(AppPackage i_Package, Action<bool> i_BusyAction,
            string i_OptionalTargetFilename, ProductStates i_CompletionState = ProductStates.Current)
        {
            // The LAN check and the URL check are two independent ifs, not if/else. A location
            // that passes both runs both downloads in order, and one that passes neither only
            // writes the two log lines.
            Logger.Debug("Begin process of downloading update: (" + i_Package.DownloadInfo.DisplayName + ")");
            if (i_Package.DownloadInfo.RemoteLocation.IsFilename())
            {
                await DownloadFromLan(i_Package, i_BusyAction, i_OptionalTargetFilename, i_CompletionState);
            }

            if (i_Package.DownloadInfo.RemoteLocation.IsUrl())
            {
                await DownloadFromWeb(i_Package, i_BusyAction, i_OptionalTargetFilename, i_CompletionState);
            }

            Logger.Trace("Complete process of downloading update: (" + i_Package.DownloadInfo.DisplayName + ")");
        }

        /// <summary>
        /// Sets Downloading before the copy and the completion state after it. If the copy throws,
        /// the busy callback is still cleared in finally, the exception reaches the caller and the
        /// status stays at Downloading.
        /// </summary>
        private static async Task DownloadFromLan(AppPackage i_Package, Action<bool> i_BusyAction,
            string i_OptionalTargetFilename, ProductStates i_CompletionState)
        {
            // Only LocalLocation of this remote file is used, and only for a single-file download.
            // The target name is derived from the node name and the optional file name.
            var remoteFileToBeDownloaded = i_Package.DownloadInfo.ToRemoteFile(i_Package.DbNode.Name, i_OptionalTargetFilename);
            Logger.Trace("  Update (" + i_Package.DownloadInfo.RemoteLocation + ") is located locally");
            i_Package.UpdateStatus(ProductStates.Downloading);
            try
            {
                i_BusyAction?.Invoke(true);
                Logger.Trace("  Copying (" + i_Package.DownloadInfo.RemoteLocation + ")");
                await Task.Run(() =>
                {
                    // For a manifest, each binary is copied from its own remote path to its own
                    // local path. Otherwise one file goes to the computed local location.
                    // Directories are created first, and existing files are overwritten.
                    if (i_Package.DownloadInfo.IsManifest)
                        foreach (var binary in i_Package.DownloadInfo.Manifest.Binaries)
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(binary.LocalLocation));
                            File.Copy(binary.RemoteLocation, binary.LocalLocation, true);
                        }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(remoteFileToBeDownloaded.LocalLocation));
                        File.Copy(i_Package.DownloadInfo.RemoteLocation, remoteFileToBeDownloaded.LocalLocation,
                            true);
                    }
                });
                Logger.Trace("  Complete (" + i_Package.DownloadInfo.RemoteLocation + ")");
                i_Package.UpdateStatus(i_CompletionState);
            }
            finally
            {
                i_BusyAction?.Invoke(false);
            }
        }

        public Task DownloadCancelUpdate(AppPackage i_Package)
        {
            Logger.Trace("Cancelling download (" + i_Package.DownloadInfo.RemoteLocation + ")");
            try
            {
                // If no source exists for this DownloadInfo, the indexer throws before the timer
                // is touched, and the catch only writes to the console. The cancellation source
                // entry itself is not removed here.
                _cancellationTokenSources[i_Package.DownloadInfo].Cancel();
                if (_downloadTimers.ContainsKey(i_Package.DownloadInfo))
                {
                    _downloadTimers[i_Package.DownloadInfo].DownloadTimer.Dispose();
                    _downloadTimers.Remove(i_Package.DownloadInfo);
                }
            }
            catch
            {
                Console.WriteLine(
                    "This is a non-fatal error. Means that the timer was cleaned up already");
            }
            // All work is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }

        #endregion

        #region Launch Cycle

        /// <summary>
        /// The target is InstallPath combined with IdentifyingFile. A LocalLaunchCommand property,
        /// when present, is run with its tokens resolved. Otherwise an existing target file is
        /// opened through explorer.exe.
        /// </summary>
        public Task OpenPackage(AppPackage i_Package)
        {
            var newUpdateFilename = Path.Combine(i_Package.InstallPath, i_Package.IdentifyingFile);

            // Properties are looked up for the package's current DownloadInfo, so different
            // versions of the same node can carry different launch commands.
            var localLaunchCommand = i_Package.DbNode.GetProperties(i_Package.DownloadInfo)
                .GetValueOrDefault("LocalLaunchCommand", new PropertyValue()).Value;
            if (localLaunchCommand.IsNotNullOrEmpty())
            {
                try
                {
                    // Process tokens within LocalLaunchCommand.
                    (var fileNameToBeLaunched, var fileArguments) =
                        ComputeFilenameWithArguments(localLaunchCommand, newUpdateFilename);

                    // Condition: Special property exists LocalAsAdmin for sudo commands
                    // Result: Check to see if this command requires administration privs
                    bool.TryParse(i_Package.DbNode.GetProperties(i_Package.DownloadInfo)
                        .GetValueOrDefault("LocalLaunchAsAdmin", new PropertyValue { Value = "False" }).Value,
                        out var runAsAdmin);

                    // runAsAdmin is false when LocalLaunchAsAdmin is "False", missing or not
                    // parsable, because TryParse yields false on failure. The working directory is
                    // the folder of the resolved launch target.
                    var launchCommand = ProcessSanitizer.CreateSafeProcessStartInfo(
                        fileNameToBeLaunched,
                        fileArguments,
                        runAsAdmin,
                        Path.GetDirectoryName(fileNameToBeLaunched)
                    );

                    Logger.Debug(
                        $"Launching LocalLaunchCommand ({launchCommand.Verb}): {fileNameToBeLaunched} {fileArguments}");
                    Process.Start(launchCommand);
                }
                catch (IllegalCharacterException)
                {
                    // Re-throw security exceptions - they indicate malicious input
                    throw;
                }
                catch (Exception e)
                {
                    // Other launch errors are only logged, and the method still returns a
                    // completed task.
                    Logger.Error(e, "Could not lauch custom launch command");
                }

                return Task.CompletedTask;
            }

            // If no LocalLaunchCommand (custom) was given, just run the given exe.
            if (!File.Exists(newUpdateFilename))
            {
                Logger.Error($"Not launching ({newUpdateFilename}): file does not exist");
                return Task.CompletedTask;
            }
            // The file is passed as an argument to explorer.exe, located through the windir
            // environment variable, with InstallPath as the working directory.
            var process = new Process
            {
                StartInfo =
                {
                    UseShellExecute = true,
                    WorkingDirectory = i_Package.InstallPath,
                    FileName = Path.Combine(Environment.GetEnvironmentVariable("windir"), "explorer.exe"),
                    Arguments = $"{newUpdateFilename}"
                }
            };
            Logger.Debug($"Launching ({newUpdateFilename})");
            process.Start();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The first item SplitArguments returns becomes the launch target, and the rest of the
        /// string becomes the arguments. Example: "::target:: -x ::target::" with target "C:\App
        /// Dir\app.exe" gives launch target "c:\app dir\app.exe" and arguments " -x C:\App
        /// Dir\app.exe".
        /// </summary>
        private static (string fileName, string fileArguments) ComputeFilenameWithArguments(string i_TokenizedString,
            string i_TargetApplicationFilename)
        {
            // LocalLaunchCommand will normally have $DIR$ in it, which could have whitespace.
            // Need to process these separately, putting quotes around $DIR$ if it has whitespace.
            // Arguments will be afterwards.
            var launchTarget = i_TokenizedString.SplitArguments().FirstOrDefault();
            // Removes every occurrence of the first token's text, not only the leading one, and
            // keeps the whitespace that follows it.
            var args = i_TokenizedString.Replace(launchTarget, string.Empty);

            // Find any known tokens and replace them with real values.
            launchTarget = launchTarget.ToLower().Replace("::target::", i_TargetApplicationFilename);
            // ToLower runs again after the first replacement, so a path inserted for ::target:: is
            // lowercased, as in the example above. A path inserted for ::targetpath:: keeps its
            // case because nothing lowercases it afterwards.
            launchTarget = launchTarget.ToLower().Replace("::targetpath::",
                Path.GetDirectoryName(i_TargetApplicationFilename));

            // Arguments keep their original case. The tokens are matched case-insensitively by the
            // regex instead of by lowercasing.
            args = Regex.Replace(args, "::target::", i_TargetApplicationFilename,
                RegexOptions.IgnoreCase);
            args = Regex.Replace(args, "::targetpath::",
                Path.GetDirectoryName(i_TargetApplicationFilename),
                RegexOptions.IgnoreCase);

            return (launchTarget, args);
        }


        /// <summary>
        ///     Uninstalls the product
        /// </summary>
        /// <param name="i_Package">appPackage</param>
        /// <param name="i_UninstallCommand">command to execute to uninstall this app</param>
        /// <param name="i_CleanCacheFolder">cleans the cache folder after an uninstall</param>
        /// <param name="i_PostUninstallAction">action to perform after the uninstall is done</param>
        public async Task UninstallPackage(AppPackage i_Package, string i_UninstallCommand,
            bool i_CleanCacheFolder = true, Action i_PostUninstallAction = null)
        {
            try
            {
                // A null or empty command returns before any status change, so the package keeps
                // its current state.
                if (!i_UninstallCommand.IsNotNullOrEmpty()) return;
                i_Package.UpdateStatus(ProductStates.Uninstalling);
                // The using declaration disposes the process object when the try block ends. The
                // process runs without the shell, from the temp folder.
                using var uninstallCommand = new Process
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetTempPath()
                    }
                };

                // Expected form: "::bundleuninstall:: <guid> <args>". The whole command is
                // lowercased, so the GUID and the arguments passed on are lowercase, and they are
                // split on single spaces.
                if (i_UninstallCommand.ToLower().Contains("::bundleuninstall::"))
                {
                    try
                    {
                        Logger.Trace("Found bundle uninstaller command");
                        var bundleGuidArray = i_UninstallCommand.ToLower().Replace("::bundleuninstall::", string.Empty)
                            .Trim().Split(" ".ToCharArray());
                        var applicationGuid = string.Empty;
                        // Condition: return unless we find a valid guid
                        if (bundleGuidArray.Length != 0)
                        {
                            // After Trim and Split, an empty remainder still yields one empty
                            // item, so this branch is always taken. The empty GUID then fails
                            // TryParse.
                            applicationGuid = bundleGuidArray.First();
                            if (!Guid.TryParse(applicationGuid, out _))
                            {
                                Logger.Warn($"Skipping bundle uninstall — invalid or empty application GUID '{applicationGuid}' for product ({i_Package.DownloadInfo.DisplayName} : {i_Package.DownloadInfo.RemoteVersion})");
                                // Restores the status from the node instead of leaving it at
                                // Uninstalling, then returns without running anything.
                                i_Package.RefreshInstalledStatus(i_Package.DbNode);
                                return;
                            }
                        }

                        Logger.Trace($"Attempting to check for product key dependency for guid ({applicationGuid})");
                        // The first subkey under Dependents names the bundle whose cached
                        // installer performs the uninstall. A missing key is raised here and
                        // wrapped by the catch below.
                        var classesRootKey =
                            Registry.ClassesRoot.OpenSubKey($"Installer\\Dependencies\\{applicationGuid}\\Dependents");
                        // Condition: This product didnt use a bundle installer.  A program cant be found
                        if (classesRootKey == null)
                            throw new Exception($"Subkey (Installer\\Dependencies\\{applicationGuid}\\Dependents) not found!");

                        // When Dependents has no subkeys, bundleGuid is null, and the folder built
                        // below becomes the Package Cache root followed by an extra separator.
                        var bundleGuid = classesRootKey.GetSubKeyNames().FirstOrDefault();
                        Logger.Trace($"Found bundle guid of ({bundleGuid})");

                        var bundleCacheFolder = "c:\\ProgramData\\Package Cache\\" + bundleGuid + "\\";
                        // Use a custom property for the bundle installer name
                        var uninstallerName = i_Package.TryGetProperty("BundleInstallerName",
                            "BundleInstaller.exe");
                        // The installer name comes from the BundleInstallerName property,
                        // defaulting to "BundleInstaller.exe", and is validated before it is
                        // combined into a path.
                        ProcessSanitizer.ValidateBundleInstallerName(uninstallerName);
                        
                        bundleCacheFolder = Path.Combine(
                            bundleCacheFolder,
                            uninstallerName
                        );

                        // The combined path is checked against the bundle folder before the
                        // existence check and before it becomes the process file name.
                        PathValidator.ValidatePathWithinDirectory(bundleCacheFolder, "c:\\ProgramData\\Package Cache\\" + bundleGuid + "\\");
                        // Condition: This product didnt use a bundle installer.  A program cant be found
                        if (!File.Exists(bundleCacheFolder))
                            throw new Exception($"Bundle installer ({bundleCacheFolder}) does not exist or is missing!");
                        uninstallCommand.StartInfo.FileName = bundleCacheFolder;
                        // Example: "::bundleuninstall:: <guid> /uninstall /quiet" runs the cached
                        // installer with arguments "/uninstall /quiet".
                        uninstallCommand.StartInfo.Arguments =
                            string.Join(" ", bundleGuidArray.Skip(1));
                        Logger.Debug(
                            $"Executing Bundle Uninstall command: ({uninstallCommand.StartInfo.FileName} {uninstallCommand.StartInfo.Arguments})");
                    }
                    catch (IllegalCharacterException)
                    {
                        // Re-throw security exceptions
                        throw;
                    }
                    catch (Exception e)
                    {
                        // Any other failure is wrapped. The outer catch records
                        // GetBaseException().Message, which is the original cause, not this
                        // wrapper's text.
                        throw new Exception("Improperly formed BundleUninstall command",
                            e); // Condition: when anything fails, lets forward the message
                    }
                }
                else
                {
                    // A plain command has its tokens resolved against the installed identifying
                    // file, and the resolved file name is validated before use.
                    var installedAppFilename = Path.Combine(i_Package.InstallPath, i_Package.IdentifyingFile);
                    (var fileName, var fileArguments) =
                        ComputeFilenameWithArguments(i_UninstallCommand, installedAppFilename);
                    ProcessSanitizer.ValidateFilename(fileName);
                    uninstallCommand.StartInfo.FileName = fileName;
                    uninstallCommand.StartInfo.Arguments = fileArguments;
                }

                #region Pre-Uninstall

                Logger.Debug(
                    $"Executing Uninstall command: ({uninstallCommand.StartInfo.FileName} {uninstallCommand.StartInfo.Arguments})");

                // Waits for the process to exit without reading its exit code. NotInstalled is set
                // once the process ends.
                uninstallCommand.Start();
                await uninstallCommand.WaitForExitAsync();
                i_Package.UpdateStatus(ProductStates.NotInstalled);

                Logger.Trace("Uninstall command returned");

                // Delete Cache Folder for Product
                var cacheFolder = i_Package.Identity.ToDownloadCache();
                // The identity's download cache is deleted recursively only when it exists and
                // cleaning was requested.
                if (Directory.Exists(cacheFolder) & i_CleanCacheFolder)
                    Directory.Delete(cacheFolder, true);

                // Runs only after a completed uninstall, after the cache has been removed.
                i_PostUninstallAction?.Invoke();

                #endregion
            }
            catch (Exception ex)
            {
                // Records the base error message, sets Unknown and rethrows, so a caller such as
                // InstallUpdate's uninstall delegate stops at this point.
                Logger.Error(ex);
                i_Package.ErrorStateMessage = ex.GetBaseException().Message;
                i_Package.UpdateStatus(ProductStates.Unknown);
                throw;
            }
        }

        #endregion
        #region Installation

        /// <summary>
        ///     Installing a downloaded package
        /// </summary>
        /// <param name="i_Package">appPackage</param>
        /// <param name="i_UninstallCommand">command to execute to uninstall this app, null if there is no product installed</param>
        /// <param name="i_ProcessTerminateWindow">Process terminate window</param>
        /// <returns></returns>
        public async Task InstallUpdate(AppPackage i_Package, Func<Task> i_UninstallCommand,
            IProcessTerminateWindow i_ProcessTerminateWindow)
        {
            Logger.Debug("Begin process of installing (" + i_Package.DownloadInfo.DisplayName + ")");

            // The file produced by the download step for this node, converted with UnixToWin. It
            // is the file whose checksum is tested below.
            var updateBinaryFilename =
                i_Package.DownloadInfo.ToRemoteFile(i_Package.DbNode.Name).LocalLocation
                    .UnixToWin(); //target setup/install/installer/msi
            //---  Windows application to be installed (the exe that the downloadinfo needs for a guid)
            var filename = i_Package.DownloadInfo.LocalRunCommand;
            // Both values start from LocalRunCommand. The file name is token-resolved and stripped
            // of arguments. The arguments are the same command with tokens replaced and the
            // resolved file name's text removed.
            var arguments = i_Package.DownloadInfo.LocalRunCommand;
            // ::hexinstaller:: resolves to Update.Installer.exe in the folder of the entry
            // assembly.
            var installerName = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\Update.Installer.exe";
            filename = filename.ToLower().Replace("::hexinstaller::", installerName);
            // The second ToLower also lowercases any installer path inserted by the previous step.
            // Example: "::target:: /quiet" with binary "C:\Cache\Setup.exe" becomes
            // "C:\Cache\Setup.exe /quiet" before the arguments are stripped.
            filename = filename.ToLower().Replace("::target::", updateBinaryFilename);
            filename = filename.FileStripArguments();
            ProcessSanitizer.ValidateFilename(filename);

            arguments = Regex.Replace(arguments, "::hexinstaller::", installerName, RegexOptions.IgnoreCase);
            // Both identifyingfile tokens are wrapped in quotes. The full form prefixes
            // InstallPath, and the IdentifyingFile property defaults to "Unknown.exe".
            arguments = Regex.Replace(arguments, "::identifyingfile.full::",
                $"\"{i_Package.InstallPath}\\{i_Package.TryGetProperty("IdentifyingFile", "Unknown.exe")}\"",
                RegexOptions.IgnoreCase);
            arguments = Regex.Replace(arguments, "::identifyingfile::",
                $"\"{i_Package.TryGetProperty("IdentifyingFile", "Unknown.exe")}\"",
                RegexOptions.IgnoreCase);
            arguments = Regex.Replace(arguments, "::target::", updateBinaryFilename, RegexOptions.IgnoreCase);
            // Escape makes characters such as '.' and '\' in the path match literally. With the
            // stripped file name "C:\Cache\Setup.exe", the arguments above become " /quiet".
            arguments = Regex.Replace(arguments, Regex.Escape(filename), string.Empty, RegexOptions.IgnoreCase);


            // Convert.ToBoolean accepts only true or false, ignoring case, and throws
            // FormatException for any other property value.
            var alternateInstall = Convert.ToBoolean(i_Package.TryGetProperty("AlternateInstall", "False"));
            // Condition: If the model doesnt have a checksum key, skip validation.  Trust the update catalog provider over the model provider
            #region Pre-Install
            if (i_Package.DownloadInfo.Checksum != "NONE")
            {
                // A mismatch records the error, sets Unknown, deletes the file and returns before
                // any uninstall or install. A failed delete is rethrown with the path in the
                // message.
                if (await CRCService.GetCRCAsync(updateBinaryFilename) != i_Package.DownloadInfo.Checksum)
                {
                    i_Package.ErrorStateMessage = Resources.UpdaterDal_DownloadFromWeb_Invalid_or_corrupt_installer__Refresh_and_try_again;
                    i_Package.UpdateStatus(ProductStates.Unknown);
                    // Condition: The crc fails, we need to delete the download
                    try
                    {
                        File.Delete(updateBinaryFilename);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Could not delete corrupt installer (" + updateBinaryFilename + ")", ex);
                    }

                    return;
                }
            }

            // The uninstall delegate runs only after the checksum has passed and before Installing
            // is set. If it throws, installation does not start.
            if (i_UninstallCommand != null) await i_UninstallCommand();
            // Condition: The app is currently installed, we will uninstall (or attempt to anyway) before we install the update
            #endregion



            i_Package.UpdateStatus(ProductStates.Installing); // switch our status to installing
            if (alternateInstall)
            {
                // Alternate installs are handed to PersonalInstallService, and the status is then
                // set to NotInstalled.
                PersonalInstallService.Install(i_Package, updateBinaryFilename, i_Package.DbNode.Name);
                i_Package.UpdateStatus(ProductStates.NotInstalled);
            }
            else
            {
                Logger.Debug(
                    $"  Spawing install ({filename}) : Arguments ({arguments})");

                // Any() checks for any character at all, so arguments made only of spaces still
                // produce the form that carries Arguments.
                var installProcess = arguments.Any()
                    ? new Process
                    {
                        StartInfo = { FileName = filename, Arguments = arguments }
                    }
                    : new Process { StartInfo = { FileName = filename } };

                // Condition: If install requires privileges, this is obtained from Save Properties file
                if (i_Package.TryGetProperty("ElevatePrivileges", "false").Equals("true",
                        StringComparison.InvariantCultureIgnoreCase))
                {
                    // The runas verb takes effect only with shell execution, which is why
                    // UseShellExecute is switched on here.
                    installProcess.StartInfo.UseShellExecute = true;
                    installProcess.StartInfo.Verb = "runas";
                    Logger.Trace("Running installer with elevated privileges");
                }

                // Condition: One or more active process are using the product we are about to install.  Kill it
                var processName = i_Package.TryGetProperty("ProcessName",
                    i_Package.TryGetProperty("IdentifyingFile", string.Empty));

                // The ProcessName property is used, falling back to IdentifyingFile. When both are
                // empty, the status becomes Unknown, the message is stored and an exception stops
                // the install.
                if (processName.IsNullOrEmpty())
                {
                    var exceptionMessage = i_Package.DisplayName +
                                           " cannot be installed because no process name was configured";
                    i_Package.UpdateStatus(ProductStates.Unknown);
                    i_Package.ErrorStateMessage = exceptionMessage;
                    throw new Exception(exceptionMessage);
                }

                // Each running instance is shown in the terminate window and is then killed or
                // asked to close, depending on AlwaysForceTerminateProcess. Its exit is polled
                // every 500 ms.
                if (!string.IsNullOrEmpty(processName) && Process.GetProcessesByName(processName).Length != 0)
                {
                    Logger.Trace("  Looking for all processes named:" + processName);
                    var processes = Process.GetProcessesByName(processName);
                    foreach (var process in processes)
                    {
                        // Condition: WE need to expose the process somehow. (some processes run in the background)
                        Logger.Trace("  Saving process:" + process.ProcessName);
                        // The window receives the process before it is shown, so it can present
                        // that process to the user.
                        i_ProcessTerminateWindow.ProcessToTerminate = process;

                        // Captured by the lambda and set when the window reports cancellation
                        // during the wait, since the lambda's return cannot stop the outer loop.
                        var canceled = false;
                        // Condition: We own the process however, we need permission to terminate it.
                        // Result: Open a dialog for us to close or terminate the app.
                        await RunWithTerminateWindowAsync(i_ProcessTerminateWindow, async () =>
                        {
                            try
                            {
                                // Condition: Switch between killing the app or sendng the close command
                                if (i_Package.TryGetProperty("AlwaysForceTerminateProcess", "false").Equals(
                                        "true",
                                        StringComparison.InvariantCultureIgnoreCase))
                                {
                                    Logger.Trace("  Attempting to Kill process:" + process.ProcessName);
                                    process.Kill();
                                }
                                else
                                {
                                    Logger.Trace("  Attempting to Close process:" + process.ProcessName);
                                    process.CloseMainWindow();
                                }

                                if (!process.HasExited)
                                {
                                    Logger.Trace("  Host has not closed...");
                                    // The loop has no timeout. Only the process exiting or the
                                    // window being cancelled ends it.
                                    while (!process.HasExited)
                                    {
                                        await Task.Delay(500);
                                        // Condition: Something opened this, and wants it to cancel
                                        if (i_ProcessTerminateWindow.WasCanceled)
                                        {
                                            canceled = true;
                                            return;
                                        }
                                    }

                                    Logger.Trace("  Host has closed...");
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors from Kill, CloseMainWindow or the wait are logged, and
                                // the loop moves on to the next process and then to installation.
                                Logger.Error(ex);
                            }
                        });

                        // Condition: Repair the Installation status and render the product as if it were never affected
                        if (canceled)
                        {
                            // Cancelling restores the status from the node and returns without
                            // installing. Remaining processes are left untouched, and an uninstall
                            // that ran earlier is not undone.
                            i_Package.RefreshInstalledStatus(i_Package.DbNode);
                            return;
                        }
                    }

                    // Condition: dont install yet if the product is going to require a manual one
                    if (!alternateInstall)
                        //Result: We can now update with the new installer, once every instance is closed
                        await StartProcess(i_Package, installProcess, i_Package.DbNode);
                }
                else
                {
                    // With no running instances, the installer starts right away.
                    if (!alternateInstall)
                        await StartProcess(i_Package, installProcess, i_Package.DbNode);
                    Logger.Trace("  Sending close & terminate");
                }
            }

            Logger.Debug("Complete process of installing (" + i_Package.DownloadInfo.DisplayName + ")");
        }

        /// <summary>
        /// Starts the installer, waits for it to exit, then refreshes the installed status from the
        /// node. Failures are logged, stored as the error message and set to Unknown, and they are
        /// not rethrown.
        /// </summary>
        private async Task StartProcess(AppPackage i_Package, Process i_Process, Node i_UpdateNode)
        {
            try
            {
                Logger.Debug("  Spawning installer update thread...");
                i_Process.Start();
                await i_Process.WaitForExitAsync();
                Logger.Trace("  Installer returned");

                // RefreshInstallStatus will do external check for update install's were successful, if not mark product with error state other wise move to current state
                // NOTE 1: data used to perform check is defined in the update json
                i_Package.RefreshInstalledStatus(i_UpdateNode);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                i_Package.ErrorStateMessage = ex.Message;
                i_Package.UpdateStatus(ProductStates.Unknown);
            }
        }
        #endregion

        /// <summary>
        /// Returns the same DownloadInfo object it receives. A null package leaves it unchanged.
        /// Otherwise IsUpdate is set from the package's install state and node properties are
        /// copied into it. A failure returns null, which GetUpdates replaces with a placeholder.
        /// </summary>
        private DownloadInfo NodeToDownloadInfo(Node i_Node, DownloadInfo i_Update, AppPackage i_ActivePackage)
        {
            try
            {
                // Condition: Active Package may be null.  This just means that you want to record the downloadinfo without updating it's onlinestatus (Side Affect)
                if (i_ActivePackage == null) return i_Update;

                i_Update.IsUpdate = i_ActivePackage.IsInstalled;
                Logger.Trace("  Updating default release notes");
                i_Update.PropagateProperties(i_Node);
                return i_Update;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Could not retrieve downloadInfo");
            }

            return null;
        }

        public Catalogs GetSelectedCatalog()
        {
            // UpdateFrequency defaults to the stable ring when the setting is absent.
            var updateFrequency =
                UpdateFrequency.FromInt(Settings.Get("UpdateFrequency", UpdateFrequency.StableFrequency.Ring));

            // An explicit Catalog setting takes precedence. Only Unknown falls back to the ring: 0
            // maps to Stable, 1 maps to InsiderFast, and any other ring returns Unknown.
            var possibleCatalog = Settings.Get("Catalog", Catalogs.Unknown);
            // Condition: in the previous implementation, we couldnt distinguish between default behavior or a selected catalog by default
            // Result: We needed to leverage the updatefrequency settings to make this distinction happen.

            //  So, existing users get their frequency mapped to the new catalog.
            if (possibleCatalog == Catalogs.Unknown)
                switch (updateFrequency.Ring)
                {
                    case 0:
                        return Catalogs.Stable;
                    case 1:
                        return Catalogs.InsiderFast;
                }

            return possibleCatalog;
        }
        public string GetCatalogFilename(string i_CatalogFile = null)
        {
            // The catalog label is joined to the file name with no separator. The name is either
            // the argument or the CatalogFile app setting when the argument is empty.
            var label = GetSelectedCatalog().ToCatalogLabel();
            return (!i_CatalogFile.IsNullOrEmpty()
                    ? label + i_CatalogFile
                    : label + ConfigurationManager.AppSettings["CatalogFile"]);
        }
        /// <summary>
        /// Derived from the same selected catalog as the file name, so both follow the catalog
        /// setting together.
        /// </summary>
        public string GetCatalogQueryString() => GetSelectedCatalog().GetCatalogQueryString();
    }
}
