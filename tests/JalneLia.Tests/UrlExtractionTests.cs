using System;
using System.IO;
using System.Linq;
using JalneLia.DAL;
using JalneLia.DAL.LightDb;
using JalneLia.DAL.Services;
using JalneLia.Models;
using Xunit;

namespace JalneLia.Tests
{
    public class UrlExtractionTests
    {
        [Fact]
        public void ExtractUrls_ListsTheUrlsOfTheNodesTheKeysOpen_FromTheStoredCatalog()
        {
            var suite = Build.Node("Suite").With("ProductName", "Suite Pro").With("ForumUrl", "https://forum.example.test/suite?token=1");
            var download = Build.Download("2.0", "https://Downloads.example.test/app/2.0/setup.exe?sig=abc");
            download.Properties["LearnMoreUrl"] = new PropertyValue { Value = "https://learn.example.test/app" };
            Build.Node("Suite.App", download).Under(suite).With("RemoteReleaseNotes", "See https://notes.example.test/app#v2, or http://127.0.0.1/local.");
            var beta = Build.Node("Suite.Beta", Build.Download("3.0", "https://beta.example.test/setup.exe")).Under(suite);
            beta.AccessKeys = new() { Encryption.Encrypt("BetaKey") };
            Build.Node("Suite.Lan", Build.Download("1.0", @"\\server\share\setup.exe")).Under(suite);

            var db = new LiteDbDataAccessLayer();
            db.Initialize(Path.Combine(TestEnvironment.Root, "urls-" + Guid.NewGuid().ToString("N") + ".db"));
            db.Create(suite);
            using var updater = new Updater { Database = db };

            string[] Rows(AccessKeyLocker i_Keys) => UrlExtractionService.ExtractUrls(updater, i_Keys)
                .Select(i_X => string.Join("|", i_X.ProductName, i_X.Version, i_X.UrlType, i_X.Url, i_X.Domain)).OrderBy(i_X => i_X).ToArray();

            var open = new[]
            {
                "Suite Pro||ForumUrl|https://forum.example.test/suite|forum.example.test",
                "Suite Pro||RemoteReleaseNotes|http://127.0.0.1/local|127.0.0.1",
                "Suite Pro||RemoteReleaseNotes|https://notes.example.test/app|notes.example.test",
                "Suite Pro|2.0|Download|https://Downloads.example.test/app/2.0/setup.exe|downloads.example.test",
                "Suite Pro|2.0|LearnMoreUrl|https://learn.example.test/app|learn.example.test",
            };
            Assert.Equal(open.OrderBy(i_X => i_X), Rows(new AccessKeyLocker(Array.Empty<string>())));
            Assert.Equal(open.Append("Suite Pro|3.0|Download|https://beta.example.test/setup.exe|beta.example.test").OrderBy(i_X => i_X),
                Rows(new AccessKeyLocker(new[] { Encryption.Encrypt("BetaKey") })));
            Assert.Empty(UrlExtractionService.ExtractUrls(null, new AccessKeyLocker(Array.Empty<string>())));
        }
    }
}
