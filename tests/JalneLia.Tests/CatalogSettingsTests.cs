using Cannoli.UniversalSettings;
using JalneLia.DAL;
using JalneLia.DAL.Helpers;
using JalneLia.Models;
using JalneLia.Models.Enums;
using Xunit;

namespace JalneLia.Tests
{
    // Tests that read or write the process-wide "Catalog"/"UpdateFrequency" settings share this collection.
    [Collection("UserData")]
    public class CatalogSettingsTests
    {
        [Theory]
        [InlineData(null, null, Catalogs.Stable)] // fresh install
        [InlineData(null, "1", Catalogs.InsiderFast)] // the ring, stored as text
        [InlineData("Stable", "1", Catalogs.Stable)] // a chosen catalog wins
        public void SelectedCatalogFollowsStoredSettings(string i_Catalog, string i_Ring, Catalogs i_Expected)
        {
            var dal = new UpdaterDal(new LightDbCatalogManager(), new WebConfiguration());
            try
            {
                Settings.Set("Catalog", i_Catalog);
                Settings.Set("UpdateFrequency", i_Ring);
                var insider = i_Expected != Catalogs.Stable;

                Assert.Equal(i_Expected, dal.GetSelectedCatalog());
                Assert.Equal((insider ? "InsiderFast." : "") + "UpdaterCatalog.json", dal.GetCatalogFilename("UpdaterCatalog.json"));
                Assert.Equal(insider ? "?catalog=InsiderFast" : "", dal.GetCatalogQueryString());
            }
            finally
            {
                Settings.Set("Catalog", (string)null);
                Settings.Set("UpdateFrequency", (string)null);
            }
        }

        // The bundle uninstall reads the installer's name from the registry (Windows only), so only this test reaches the check.
        [Theory]
        [InlineData("BundleInstaller.exe", true)]
        [InlineData("..\\BundleInstaller.exe", false)]
        [InlineData("c:BundleInstaller.exe", false)]
        public void ProcessSanitizerTakesOnlyAPlainBundleInstallerName(string i_Name, bool i_Valid)
        {
            var check = Record.Exception(() => ProcessSanitizer.ValidateBundleInstallerName(i_Name));

            Assert.Equal(i_Valid, check == null);
            Assert.True(i_Valid || check is IllegalCharacterException);
        }
    }
}