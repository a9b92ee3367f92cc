using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using JalneLia.Models.Interfaces;
using JalneLia.Models.Annotations;

namespace JalneLia.Models
{
    /// <summary>
    /// Represents a product retrieved from the remote repository (PackageRepository.xml).
    /// This lightweight class contains essential information about a product including
    /// its packages, versions, and metadata. It is separated from the local Product
    /// class to allow for repository updates without affecting local installation state.
    /// </summary>
    [DebuggerDisplay("{Id} : {Name}")]
    public class ProductRemote : IDataModel, INotifyPropertyChanged
    {
        private bool _areOtherVersionsActive;
        private string _forumUrl = "";
        private string _ideaCenterUrl = "";
        private bool _isFiltered;

        /// <summary>
        /// Gets or sets the unique identifier for this product from the repository
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the internal product name used by the updater service
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the display name of the product
        /// </summary>
        public string ProductName { get; set; }

        /// <summary>
        /// Gets or sets the product description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the product icon image path or URI
        /// </summary>
        public string Icon { get; set; }

        /// <summary>
        /// Gets or sets the product group tag used for categorizing products in the Products view
        /// </summary>
        public string GroupTag { get; set; }

        /// <summary>
        /// Gets or sets the product group this product belongs to
        /// </summary>
        public ProductGroup Group { get; set; }

        /// <summary>
        /// Gets or sets the link to product forum
        /// </summary>
        public string ForumUrl
        {
            get => _forumUrl;
            set
            {
                // An unchanged value returns early so PropertyChanged fires only on a real change.
                if (value == _forumUrl)
                {
                    return;
                }

                _forumUrl = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the link to the Voice of the Customer page
        /// </summary>
        public string IdeaCenterUrl
        {
            get => _ideaCenterUrl;
            set
            {
                if (value == _ideaCenterUrl)
                {
                    return;
                }

                _ideaCenterUrl = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this product is hidden after the last filtering action
        /// </summary>
        public bool IsFiltered
        {
            get => _isFiltered;
            set
            {
                if (value == _isFiltered)
                {
                    return;
                }

                _isFiltered = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets the list of packages associated with this product from the repository
        /// </summary>
        public List<AppPackage> Packages { get; set; } = new List<AppPackage>();

        /// <summary>
        /// Gets a list of packages that are currently active (installed or downloading)
        /// and not superseded by newer versions
        /// </summary>
        public List<AppPackage> ActivePackages =>
            Packages.Where(i_X => (i_X.IsInstalled || i_X.IsActive) && !i_X.IsSuperseded).ToList();

        /// <summary>
        /// Gets a list of packages that are currently installed on the system
        /// </summary>
        public List<AppPackage> InstalledPackages => Packages.Where(i_X => i_X.IsInstalled).ToList();

        /// <summary>
        /// Gets a list of packages that are not currently installed
        /// </summary>
        public List<AppPackage> OtherVersionPackages => Packages.Where(i_X => !i_X.IsInstalled).ToList();

        /// <summary>
        /// Gets the most recent package available for this product.
        /// Excludes packages marked as superseded (converged into another package).
        /// </summary>
        public AppPackage LatestPackage
        {
            get
            {
                var nonSuperseded = Packages.Where(i_X => !i_X.IsSuperseded).ToList();
                // If every package is superseded, fall back to the full list so a package is still
                // returned. An empty Packages list yields null.
                if (nonSuperseded.Count == 0)
                {
                    nonSuperseded = Packages; // fallback
                }

                // Prefer the first package whose display name has no parentheses; if all have
                // them, take the first package in list order.
                return nonSuperseded.FirstOrDefault(i_X => !i_X.DisplayName.Contains("(") && !i_X.DisplayName.Contains(")"))
                       ?? nonSuperseded.FirstOrDefault();
            }
        }

        /// <summary>
        /// Gets the package to display — prefers the highest installed version,
        /// falls back to LatestPackage when nothing is installed.
        /// </summary>
        public AppPackage DisplayPackage
        {
            get
            {
                // Null installed versions rank as 0.0. With no installed, non-superseded package,
                // this defers to LatestPackage and can still be null.
                return Packages
                    .Where(i_X => i_X.IsInstalled && !i_X.IsSuperseded)
                    .OrderByDescending(i_X => i_X.InstalledVersion ?? new Version(0, 0))
                    .FirstOrDefault()
                       ?? LatestPackage;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether other versions of the product are being displayed or are hidden.
        /// </summary>
        public bool AreOtherVersionsActive
        {
            get => _areOtherVersionsActive;
            set
            {
                if (value == _areOtherVersionsActive)
                {
                    return;
                }

                _areOtherVersionsActive = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the URL to the product learn more landing page
        /// </summary>
        public string LearnMoreUrl { get; set; }

        /// <summary>
        /// Creates a ProductRemote instance from a repository Node
        /// </summary>
        /// <param name="i_Node">The repository node containing product information</param>
        /// <returns>A populated ProductRemote instance or empty instance if node is null</returns>
        public static ProductRemote ProductRemoteFromNode(Node i_Node)
        {
            // A null node gives a blank instance: Id 0, null names and description, and empty
            // forum and idea-center links from the field defaults.
            if (i_Node != null)
            {
                // ProductName falls back to Name, and Description falls back to "Unknown", when
                // the localized property is absent.
                return new ProductRemote
                {
                    Id = i_Node.Id,
                    Name = i_Node.Name,
                    ProductName = i_Node.GetLocalizedProperty("ProductName", i_Node.Name),
                    Description = i_Node.GetLocalizedProperty("Description", "Unknown"),
                    GroupTag = i_Node.GetLocalizedProperty("GroupTag", string.Empty),
                    ForumUrl = i_Node.GetProperty("ForumUrl", string.Empty),
                    IdeaCenterUrl = i_Node.GetProperty("IdeaCenterUrl", string.Empty),
                    Icon = i_Node.GetProperty("ProductIcon", string.Empty),
                    LearnMoreUrl = i_Node.GetProperty("LearnMoreUrl", string.Empty)
                };
            }

            return new ProductRemote();
        }

        /// <summary>
        /// Finds the ProductRemote associated with a given AppPackage by searching through the packages list
        /// </summary>
        /// <param name="i_ProductRemotes">The collection of product remotes to search</param>
        /// <param name="i_AppPackage">The AppPackage to find the owning product for</param>
        /// <returns>The ProductRemote containing the specified package, or null if not found</returns>
        public static ProductRemote FindProductRemote(IEnumerable<ProductRemote> i_ProductRemotes, AppPackage i_AppPackage)
        {
            // Returns the first product whose Packages contains this package by AppPackage
            // equality, or null when none does.
            return i_ProductRemotes.FirstOrDefault(product => product.Packages.Contains(i_AppPackage));
        }

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event for the specified property
        /// </summary>
        /// <param name="i_PropertyName">The name of the property that changed</param>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string i_PropertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(i_PropertyName));
        }

        /// <summary>
        /// Raises property changed event for package collection properties to trigger UI updates
        /// </summary>
        public void RaisePackageCollectionsPropertyChangedEvent()
        {
            // The package lists are rebuilt on every read, so bindings refresh only when this
            // event is raised after package state changes.
            OnPropertyChanged(nameof(ActivePackages));
            OnPropertyChanged(nameof(InstalledPackages));
            OnPropertyChanged(nameof(OtherVersionPackages));
            OnPropertyChanged(nameof(LatestPackage));
            OnPropertyChanged(nameof(DisplayPackage));
        }

        /// <summary>
        /// Resolves convergence relationships between packages within this product.
        /// When multiple packages share the same download checksum, the higher-versioned
        /// one is marked as active and the others as superseded (converged).
        /// </summary>
        public void ResolveConvergedPackages()
        {
            // Clear every mark first so packages no longer sharing a checksum with another become
            // visible again; without this, marks from an earlier call would persist.
            foreach (var package in Packages)
            {
                package.IsSuperseded = false;
            }

            // Only installed or active packages with a usable checksum are grouped. Packages with
            // no DownloadInfo, an empty checksum or "NONE" are left out, so they are never
            // superseded and never collide under one shared key.
            var installablePackages = Packages.Where(i_X => i_X.IsInstalled || i_X.IsActive).Where(HasComparableChecksum);

            var checksumGroups = installablePackages.GroupBy(i_X => i_X.DownloadInfo.Checksum);

            foreach (var group in checksumGroups)
            {
                var packagesInGroup = group.ToList();
                // A checksum held by a single package has nothing to converge with.
                if (packagesInGroup.Count < 2)
                {
                    continue;
                }

                // Keep the highest version, supersede the rest
                var winner = packagesInGroup.OrderByDescending(i_X => i_X.InstalledVersion ?? new Version(0, 0)).First();
                // Packages with a null InstalledVersion rank as 0.0, so an installed 2.1 beats an
                // active package with no version. On equal versions the one earlier in Packages
                // wins, because OrderByDescending keeps input order for ties.
                foreach (var package in packagesInGroup)
                {
                    if (package != winner)
                    {
                        package.IsSuperseded = true;
                    }
                }
            }
        }

        private static bool HasComparableChecksum(AppPackage i_Package)
        {
            var checksum = i_Package.DownloadInfo?.Checksum;
            // "NONE" in any letter case counts as no checksum.
            return !string.IsNullOrEmpty(checksum) && !checksum.Equals("NONE", StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
