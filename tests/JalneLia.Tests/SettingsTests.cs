using System.Linq;
using System.Runtime.Loader;
using Cannoli.UniversalSettings;
using JalneLia.Models.Enums;
using Xunit;

namespace JalneLia.Tests
{
    // The settings store's rules that GlobalSettings, Install/UninstallService and UpdaterDal.GetSelectedCatalog rest on.
    // Its file lands in TestEnvironment's private XDG_DATA_HOME.
    [Collection("UserData")]
    public class SettingsTests
    {
        private const string Section = "SettingsTests";

        public string CacheFolder { get; set; }

        [Fact]
        public void SavedValuesAreReadBackTypedFromTheFile()
        {
            Settings.Set(Section + ".UpdateFrequency", "1");    // GlobalSettings writes the ring as text
            Settings.Set(Section + ".Catalog", Catalogs.InsiderFast);
            Settings.Set(Section, "Width", 612.5);
            Settings.Set(Section, "Subscription-a", true);
            Settings.Save();

            Assert.Equal(1, ReadAfterReload(0, Section + ".UpdateFrequency"));
            Assert.Equal(Catalogs.InsiderFast, ReadAfterReload(Catalogs.Unknown, Section + ".Catalog"));
            Assert.Equal(612.5, ReadAfterReload(0.0, Section, "Width"));
            Assert.True(ReadAfterReload<bool?>(null, Section, "Subscription-a"));
            Assert.Null(ReadAfterReload<bool?>(null, Section, "Subscription-missing"));
            Assert.Equal(Catalogs.Unknown, ReadAfterReload(Catalogs.Unknown, Section + ".MissingCatalog"));
        }

        [Fact]
        public void RemovedAndMissingKeysGiveTheDefault_PropertyKeysAreMemberNames()
        {
            Settings.Set(Section, "UninstallCommands", "msiexec /x {A}");
            Assert.Equal("msiexec /x {A}", Settings.Get(Section, "UninstallCommands", string.Empty));
            Settings.Remove(Section, "UninstallCommands");
            Settings.Save();
            Assert.Equal(string.Empty, Settings.Get(Section, "UninstallCommands", string.Empty));
            Assert.Equal("none", ReadAfterReload("none", Section, "UninstallCommands"));
            Assert.Null(Settings.Get<bool?>(Section, "Never-set"));

            CacheFolder = "/tmp/cache";
            Settings.Set(() => CacheFolder);
            CacheFolder = null;
            Assert.Equal("/tmp/cache", Settings.Get(() => CacheFolder, "unset"));
            Assert.Equal("/tmp/cache", Settings.Get(nameof(CacheFolder), "unset"));
        }

        // A second copy of the assembly has its own store, loaded from the saved file as a new process would.
        private static T ReadAfterReload<T>(T i_Default, params string[] i_Keys)
        {
            var context = new AssemblyLoadContext("reload", isCollectible: true);
            try
            {
                var store = context.LoadFromAssemblyPath(typeof(Settings).Assembly.Location).GetType(typeof(Settings).FullName);
                var get = store.GetMethods().Single(i_M => i_M.Name == "Get" && i_M.GetParameters().Length == i_Keys.Length + 1
                                                         && i_M.GetParameters()[0].ParameterType == typeof(string));
                return (T)get.MakeGenericMethod(typeof(T)).Invoke(null, i_Keys.Append<object>(i_Default).ToArray());
            }
            finally
            {
                context.Unload();
            }
        }
    }
}
