using System;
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
        [InlineData(null, "7", Catalogs.Stable)] // unknown ring
        [InlineData("Stable", "1", Catalogs.Stable)] // a chosen catalog wins
        [InlineData("InsiderFast", "0", Catalogs.InsiderFast)]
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

        [Theory]
        [InlineData("cache/node/setup.exe", true)]
        [InlineData("cache\\node\\setup.exe", true)] // as ToLocalPath builds
        [InlineData("cache/../setup.exe", false)]
        [InlineData("cache\\node\\..\\..\\setup.exe", false)]
        [InlineData("cache", false)]
        [InlineData("cache2/setup.exe", false)]
        public void PathValidatorKeepsPathsInsideTheDirectory(string i_Path, bool i_Inside)
        {
            var check = Record.Exception(() => PathValidator.ValidatePathWithinDirectory(TestEnvironment.Root + "/" + i_Path, TestEnvironment.Root + "/cache/"));

            Assert.Equal(i_Inside, check == null);
            Assert.True(i_Inside || check is UnauthorizedAccessException);
        }

        [Theory]
        [InlineData("file", "C:\\Program Files (x86)\\App\\setup.exe", true)]
        [InlineData("file", "\"C:\\Program Files\\App\\setup.exe\"", true)]
        [InlineData("file", "setup.exe & del *.*", false)]
        [InlineData("file", "set\"up.exe", false)]
        [InlineData("file", "set\nup.exe", false)]
        [InlineData("file", " ", false)]
        [InlineData("bundle", "BundleInstaller.exe", true)]
        [InlineData("bundle", "..\\BundleInstaller.exe", false)]
        [InlineData("bundle", "sub/BundleInstaller.exe", false)]
        [InlineData("bundle", "c:BundleInstaller.exe", false)]
        [InlineData("args", "--open \"a b\";c /x=%TEMP%", true)]
        [InlineData("args", "--open a && calc", false)]
        [InlineData("args", "--open a > out.txt", false)]
        public void ProcessSanitizerRejectsInjectedCommands(string i_Kind, string i_Value, bool i_Valid)
        {
            var check = Record.Exception(() =>
            {
                if (i_Kind == "file") ProcessSanitizer.ValidateFilename(i_Value);
                if (i_Kind == "bundle") ProcessSanitizer.ValidateBundleInstallerName(i_Value);
                if (i_Kind == "args")
                {
                    var info = ProcessSanitizer.CreateSafeProcessStartInfo("\"C:\\App\\app.exe\"", i_Value, true, "\"C:\\App");
                    Assert.Equal(("C:\\App\\app.exe", "runas", "C:\\App", true), (info.FileName, info.Verb, info.WorkingDirectory, info.UseShellExecute));
                }
            });

            Assert.Equal(i_Valid, check == null);
            Assert.True(i_Valid || check is IllegalCharacterException);
        }
    }
}
