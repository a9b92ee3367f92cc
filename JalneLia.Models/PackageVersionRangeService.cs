/*
 * Works out, for one prerequisite file, whether the installed package meets its version range and
 * which available packages could. The constructor evaluates the file's conditions first and then
 * checks the installed version against the parsed range. It picks the lowest in-range download as
 * required and the highest as recommended, and it treats unmet conditions as satisfied.
 * CalculateRequiredPrerequisiteState runs this for each prerequisite file of a package and writes
 * the combined result to IsNotSatisfied. Process does that in the background for the installed or
 * latest packages in a catalog. ProcessInitialize cancels and waits out a previous run, then hands
 * back a fresh token source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace JalneLia.Models
{
   public class PackageVersionRangeService
   {
      private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

      public AppPackage Package { get; }

      /// <summary>
      /// Set only in the constructor, and forced to true when ConditionsMet ends false.
      /// </summary>
      public bool IsSatisfied { get; }
      /// <summary>
      /// True when the requirement is unmet and no available package falls in range.
      /// </summary>
      public bool VersionNotFound { get; }

      public AppPackage RequiredPackage { get; }

      public AppPackage RecommendedPackage { get; }

      /// <summary>
      /// Starts true and is updated in turn by each condition in EvaluateConditions.
      /// </summary>
      public bool ConditionsMet { get; set; }
      public PackageVersionRangeService(AppPackage i_CurrentInstalledAppPackage, List<AppPackage> i_AvailableCompatiblePackages, PreReqFile i_PreReqFile)
      {
         Package = i_CurrentInstalledAppPackage;
         ConditionsMet = true;
         // ConditionsMet must be final before the check at the end of the constructor, where it
         // can override IsSatisfied.
         EvaluateConditions(i_CurrentInstalledAppPackage, i_PreReqFile);

         var l_PackageVersionRange = PackageVersionRangeFactory.Parse(i_PreReqFile.Version);
         // No installed package means not satisfied, whatever the range says.
         IsSatisfied = i_CurrentInstalledAppPackage != null && l_PackageVersionRange.Satisfies(i_CurrentInstalledAppPackage.InstalledVersion);

         if (IsSatisfied == false)
         {
            //Calculate what is needed
            var l_Versions = i_AvailableCompatiblePackages
               .Where(i_X => i_X.Identity.StartsWith(i_PreReqFile.Name, StringComparison.InvariantCultureIgnoreCase))
               .Where(i_X => i_X.DownloadInfo != null)
               .Select(i_X => new { i_X.DownloadInfo.Version, Package = i_X })
               .ToDictionary(i_O => i_O.Package, i_Y => i_Y.Version);

            // Candidates are available packages that carry DownloadInfo and whose Identity starts
            // with the prerequisite name, each keyed to its download version. Favoring lowest
            // picks the smallest version that meets the range: downloads 1.2, 1.5 and 2.0 against
            // [1.2,2.0) give 1.2.
            RequiredPackage = l_PackageVersionRange.FindBestMatch(l_Versions, false);
         }

         try
         {
            var l_Versions = i_AvailableCompatiblePackages
               .Where(i_X => i_X.Identity.StartsWith(i_PreReqFile.Name, StringComparison.InvariantCultureIgnoreCase))
               .Where(i_X => i_X.DownloadInfo != null)
               .Select(i_X => new { i_X.DownloadInfo.Version, Package = i_X })
               .ToDictionary(i_Y => i_Y.Package, i_X => i_X.Version);
            // The same candidate set, favoring highest, gives the recommendation, which is 1.5 in
            // that example. This runs even when the installed version already satisfies the range.
            // A failure here is only logged and leaves RecommendedPackage null.
            RecommendedPackage = l_PackageVersionRange.FindBestMatch(l_Versions);
         }
         catch (Exception l_Exception)
         {
            Logger.Error(l_Exception, "Could not determine required packages");
         }

         if (ConditionsMet == false)
         {
            //A condition is not met. We resolve this as being satified
            IsSatisfied = true;
         }

         // Unmet conditions force IsSatisfied to true, so VersionNotFound can only be true when
         // the conditions hold.
         VersionNotFound = !IsSatisfied && RequiredPackage == null;
      }

      /// <summary>
      /// A condition may check Installed, CurrentCulture or both. Each check passes the running
      /// ConditionsMet and a deferred comparison to the condition's Test, and the result becomes
      /// the new running value. Conditions therefore combine in list order.
      /// </summary>
      private void EvaluateConditions(AppPackage i_CurrentInstalledAppPackage, PreReqFile i_PreReqFile)
      {
         if (i_PreReqFile.Conditions == null)
         {
            return;
         }
         foreach (var l_Condition in i_PreReqFile.Conditions)
         {
            if (l_Condition.Installed.HasValue)
            {
               var l_PreReqInstalled = i_CurrentInstalledAppPackage != null;
               ConditionsMet = l_Condition.Test(ConditionsMet, () => l_Condition.Installed == l_PreReqInstalled);
               Logger.Trace($" PreReq: [{l_Condition.Operator}_Condition] Installed ({i_CurrentInstalledAppPackage?.Identity} {i_CurrentInstalledAppPackage?.InstalledVersion}) {l_Condition.Equality} {l_Condition.Installed}\r\nConditionsMet = {ConditionsMet}");
            }

            if (l_Condition.CurrentCulture.IsNotNullOrEmpty())
            {
               // Only the two-letter language of the current UI culture is compared, so a UI
               // culture of de-AT matches a condition value of DE.
               ConditionsMet = l_Condition.Test(ConditionsMet, () => Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName
                  .Equals(l_Condition.CurrentCulture, StringComparison.InvariantCultureIgnoreCase));
               Logger.Trace($" PreReq: [{l_Condition.Operator}_Condition] CurrentCulture ({Thread.CurrentThread.CurrentUICulture.Name}) {l_Condition.Equality} {l_Condition.CurrentCulture}\r\nConditionsMet = {ConditionsMet}");
            }
         }
      }

      /// <summary>
      /// Starts from satisfied and ANDs in each counted prerequisite's result. A null or empty file
      /// list, or i_AddRequired false, therefore always leaves IsNotSatisfied false.
      /// </summary>
      public static void CalculateRequiredPrerequisiteState(AppPackage i_Package, List<PreReqFile> i_Files, IList<ProductRemote> i_InstalledProducts, IList<ProductRemote> i_AvailableProducts, bool i_AddRequired = true)
      {
         var l_IsSatisfied = true;
         if (i_Files != null)
         {
            foreach (var l_PreReqFile in i_Files)
            {
               // A file missing a name or version is logged and does not affect the result.
               if (l_PreReqFile.Name.IsNullOrEmpty() || l_PreReqFile.Version.IsNullOrEmpty())
               {
                  Logger.Error("PreReq: Invalid or corrupt prerequisite definition for " + i_Package.Identity + " : " +
                                 i_Package.DbNode.Name);
               }
               else
               {
                  Logger.Trace("PreReq: Checking (" + i_Package.DisplayName + ") for (" + l_PreReqFile.Name +
                                 ") to match requirement: (" + l_PreReqFile.Version + ")");

                  // An installed product matches when its Name is a prefix of the prerequisite
                  // name, e.g. product Foo for prerequisite Foo.Bar. Among its installed packages
                  // whose Identity starts with Foo.Bar, the highest installed version is taken. If
                  // none is found the result is null, which the state object treats as not
                  // installed.
                  var l_FoundPackage = i_InstalledProducts?
                     .Where(i_X => l_PreReqFile.Name.StartsWith(i_X.Name, StringComparison.InvariantCultureIgnoreCase))
                     .SelectMany(i_X => i_X.InstalledPackages)
                     .Where(x => x.Identity.StartsWith(l_PreReqFile.Name, StringComparison.InvariantCultureIgnoreCase))
                     .OrderByDescending(i_X => i_X.InstalledVersion)
                     .FirstOrDefault();

                  if (l_FoundPackage == null)
                  {
                     Logger.Info(" PreReq: " + l_PreReqFile.Name + " not installed or could not be found in installed application list");
                  }
                  else
                  {
                     Logger.Trace($" PreReq: Found version for package ({l_FoundPackage.Identity}) with version : {l_FoundPackage.InstalledVersion}");
                  }

                  // Without available products the prerequisite is logged and skipped, leaving the
                  // combined result unchanged.
                  if (i_AvailableProducts == null)
                  {
                     Logger.Error(" PreReq: No products available. Cannot evaluate " + i_Package.Identity);
                  }
                  else
                  {
                     var l_AppPackages = l_PreReqFile.ToValidAppPackages(i_AvailableProducts);
                     var l_PackageState = new PackageVersionRangeService(l_FoundPackage, l_AppPackages, l_PreReqFile);
                     Logger.Trace($" PreReq: Is Satisfied = {l_PackageState.IsSatisfied}");
                     Logger.Trace(l_PreReqFile.Conditions?.Any() == true
                        ? $" PreReq: Are Conditions Met = {l_PackageState.ConditionsMet}"
                        : " PreReq: No special Conditions specified");
                     Logger.Trace(l_PackageState.RequiredPackage != null
                        ? $" PreReq: Required version = {l_PackageState.RequiredPackage?.DownloadInfo?.Version}"
                        : $" PreReq: Required version satisfied with installed version ({l_FoundPackage?.DisplayName}) version : {l_FoundPackage?.InstalledVersion})");
                     Logger.Trace(
                        $" PreReq: Recommended version = {l_PackageState.RecommendedPackage?.DownloadInfo?.Version}");

                     // A prerequisite with no in-range download is warned about and does not count
                     // against the package.
                     if (l_PackageState.VersionNotFound)
                     {
                        Logger.Warn($" PreReq: Valid version not found for ({l_PreReqFile.Name}). Skipping — no actionable download available.");
                     }
                     else if (i_AddRequired)
                     {
                        l_IsSatisfied &= l_PackageState.IsSatisfied;
                     }
                  }
               }
            }
         }

         i_Package.IsNotSatisfied = !l_IsSatisfied;
      }

      /// <summary>
      /// Runs on the thread pool. Cancellation stops both loops at the next product or package, and
      /// a token cancelled before start keeps the work from running at all.
      /// </summary>
      public static Task Process(AppPackageCatalog i_AppPackageCatalog, CancellationToken i_CancellationToken)
         => Task.Run(() =>
         {
            try
            {
               foreach (var l_ProductRemote in i_AppPackageCatalog.Apps.TakeWhile(i_ProductRemote => !i_CancellationToken.IsCancellationRequested))
               {
                  try
                  {
                     // Only installed packages and each product's latest package are checked, and
                     // only when they declare prerequisites.
                     foreach (var l_AppPackage in l_ProductRemote.Packages.TakeWhile(i_Package => !i_CancellationToken.IsCancellationRequested)
                        .Where(i_Package => i_Package.IsInstalled || i_Package == l_ProductRemote.LatestPackage)
                        .Where(i_Package => i_Package.HasPrerequisites))
                     {
                        CalculateRequiredPrerequisiteState(l_AppPackage, l_AppPackage.PrerequisitesRequired?.Files, i_AppPackageCatalog.InstalledApps, i_AppPackageCatalog.Apps, true);
                     }
                  }
                  catch (Exception i_Exception)
                  {
                     // A failure in one product is logged, and the loop moves on to the next
                     // product.
                     Logger.Error(i_Exception,
                        $"Could not complete background package version range check for product ({l_ProductRemote.Name})");
                  }
               }
            }
            catch (Exception i_Exception)
            {
               Logger.Error(i_Exception, "Could not complete background package version range check");
            }
         }, i_CancellationToken);

      /// <summary>
      /// Cancels the given source, then polls every 100 ms until the previous task reports
      /// RanToCompletion or Canceled. A null task skips the wait. A new source is returned for the
      /// next run.
      /// </summary>
      public static async Task<CancellationTokenSource> ProcessInitialize(Task i_Task, CancellationTokenSource i_CancellationTokenSource)
      {
         i_CancellationTokenSource.Cancel();
         while (i_Task != null && (i_Task.Status != TaskStatus.RanToCompletion && i_Task.Status != TaskStatus.Canceled)) await Task.Delay(100);

         return new CancellationTokenSource();
      }
   }
}
