/*
 * Checks how ProductRemote builds product fields from a catalog node and how it chooses among its
 * Packages. The tests cover localized and inherited properties, fallback defaults, the latest and
 * displayed package, change notifications and checksum-based superseding. Each test builds its own
 * nodes and packages through the Build helpers. The only shared state is the UI culture, which the
 * first test changes and then restores.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalneLia.Models;
using Xunit;

namespace JalneLia.Tests
{
    public class ProductRemoteTests
    {
        [Fact]
        public void ProductRemoteFromNode_UsesLocalizedAndInheritedProperties()
        {
            var previous = CultureInfo.CurrentUICulture;
            // The de-DE culture exercises both suffix forms: the neutral "ProductName.de" and the
            // full "Description.de-DE" must each match. The German ProductName also has to win
            // over the plain one.
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            try
            {
                // ForumUrl is set only on the parent node, so finding it on the product shows the
                // value is inherited through Under(root).
                var root = Build.Node("Suite").With("ForumUrl", "http://127.0.0.1/forum");
                var node = Build.Node("Suite.App").Under(root)
                    .With("ProductName", "App").With("ProductName.de", "Anwendung").With("Description.de-DE", "Beschreibung");
                node.Id = 7;

                var product = ProductRemote.ProductRemoteFromNode(node);

                Assert.Equal(7, product.Id);
                Assert.Equal("Suite.App", product.Name);
                Assert.Equal("Anwendung", product.ProductName);
                Assert.Equal("Beschreibung", product.Description);
                Assert.Equal("http://127.0.0.1/forum", product.ForumUrl);
                // GroupTag is set on neither node and is expected as an empty string, not null.
                Assert.Equal(string.Empty, product.GroupTag);
            }
            finally
            {
                // Restoring the culture in finally keeps de-DE from leaking into later tests on
                // the same thread, even when an assert fails.
                CultureInfo.CurrentUICulture = previous;
            }
        }

        [Fact]
        public void ProductRemoteFromNode_FallsBackToDefaults()
        {
            // A node with no properties gives these defaults: ProductName falls back to the node
            // name, Description to "Unknown" and Icon to an empty string.
            var product = ProductRemote.ProductRemoteFromNode(Build.Node("Bare"));

            Assert.Equal("Bare", product.ProductName);
            Assert.Equal("Unknown", product.Description);
            Assert.Equal(string.Empty, product.Icon);
            // A null node still yields a product object, whose Name stays null.
            Assert.Null(ProductRemote.ProductRemoteFromNode(null).Name);
        }

        [Fact]
        public void LatestPackage_PrefersFirstNonSupersededWithoutParentheses()
        {
            var product = new ProductRemote();
            var superseded = Build.Package(Build.Node("A"), i_DisplayName: "App");
            superseded.IsSuperseded = true;
            product.Packages.Add(superseded);
            product.Packages.Add(Build.Package(Build.Node("B"), i_DisplayName: "App (Beta)"));
            var expected = Build.Package(Build.Node("C"), i_DisplayName: "App 2");
            product.Packages.Add(expected);

            // "A" is skipped because it is superseded and "B" because its display name has
            // parentheses, so "C" is the first one left.
            Assert.Same(expected, product.LatestPackage);
            superseded.IsSuperseded = false;
            // Once "A" is no longer superseded it wins, because it comes first in list order, even
            // though "App 2" reads as newer.
            Assert.Same(superseded, product.LatestPackage);
        }

        [Fact]
        public void DisplayPackage_PrefersHighestInstalledElseLatest()
        {
            var product = new ProductRemote();
            product.Packages.Add(Build.Package(Build.Node("Latest")));
            // With only a package built without a version argument, DisplayPackage falls back to
            // LatestPackage.
            Assert.Same(product.Packages[0], product.DisplayPackage);

            product.Packages.Add(Build.Package(Build.Node("Old"), "1.0"));
            product.Packages.Add(Build.Package(Build.Node("Newer"), "2.0"));
            // Of the packages given versions 1.0 and 2.0, the higher one, "Newer", is shown, even
            // though "Latest" comes first in the list.
            Assert.Equal("Newer", product.DisplayPackage.Identity);
        }

        [Fact]
        public void RaisePackageCollectionsPropertyChangedEvent_NotifiesEveryPackageView()
        {
            var product = new ProductRemote();
            var raised = new List<string>();
            product.PropertyChanged += (i_Sender, i_Args) => raised.Add(i_Args.PropertyName);

            product.RaisePackageCollectionsPropertyChangedEvent();

            // The order of the names is asserted as well, so adding, removing or reordering a
            // notification breaks this test.
            Assert.Equal(new[] { "ActivePackages", "InstalledPackages", "OtherVersionPackages", "LatestPackage", "DisplayPackage" }, raised);
        }

        [Fact]
        public void ResolveConvergedPackages_SupersedesLowerVersionsWithSameChecksum()
        {
            var product = new ProductRemote();
            product.Packages.Add(Build.Package(Build.Node("Low", Build.Download("1.0", i_Checksum: "ABC")), "1.0"));
            product.Packages.Add(Build.Package(Build.Node("High", Build.Download("2.0", i_Checksum: "ABC")), "2.0"));
            product.Packages.Add(Build.Package(Build.Node("NoSum1", Build.Download("1.0", i_Checksum: "NONE")), "1.0"));
            product.Packages.Add(Build.Package(Build.Node("NoSum2", Build.Download("2.0", i_Checksum: "none")), "2.0"));

            product.ResolveConvergedPackages();

            // "Low" and "High" share checksum ABC, so only the lower version, "Low", is
            // superseded. "NoSum1" and "NoSum2" carry the "NONE" marker in either case, which does
            // not count as a matching checksum, so neither is superseded.
            Assert.Equal(new[] { "Low" }, product.Packages.Where(i_X => i_X.IsSuperseded).Select(i_X => i_X.Identity));
        }
    }
}
