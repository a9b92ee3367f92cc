/*
 * Builds a small catalog database from inline JSON with CatalogBuilder and opens it with
 * LiteDbDataAccessLayer through an Updater. It then checks which URLs
 * UrlExtractionService.ExtractUrls reports for a given AccessKeyLocker. Each result is flattened
 * to product name, version, URL type, URL and domain, and the rows are sorted, so result order
 * does not matter.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CatalogServer;
using JalneLia.DAL;
using JalneLia.DAL.LightDb;
using JalneLia.DAL.Services;
using JalneLia.Models;
using Xunit;

namespace JalneLia.Tests
{
    // LiteDB 5.0.21's shared BsonMapper can fail ("Collection was modified") when two threads first store
    // the same type at once, so the tests that store catalogs run one at a time with the catalog refresh tests.
    [Collection("UserData")]
    public class UrlExtractionTests
    {
        [Fact]
        public async Task ExtractUrls_ListsTheUrlsOfTheNodesTheKeysOpen_FromTheCatalogDatabase()
        {
            // A GUID-named folder gives each run its own database file.
            var folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "urls-" + Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(folder, "catalog.json"), """
                {"Products":[{"Name":"Suite","Properties":{"ProductName":"Suite Pro","ForumUrl":"https://forum.example.test/suite?token=1"},"Children":[
                 {"Name":"Suite.App","Properties":{"RemoteReleaseNotes":"See https://notes.example.test/app#v2, or http://127.0.0.1/local."},
                  "Downloads":[{"RemoteVersion":"2.0","RemoteLocation":"https://Downloads.example.test/app/setup.exe?sig=abc",
                   "Properties":{"LearnMoreUrl":"https://learn.example.test/app"}}]},
                 {"Name":"Suite.Beta","AccessKeys":["BetaKey"],"Downloads":[{"RemoteVersion":"3.0","RemoteLocation":"https://beta.example.test/setup.exe"}]},
                 {"Name":"Suite.Lan","Downloads":[{"RemoteVersion":"1.0","RemoteLocation":"\\\\server\\share\\setup.exe"}]}]}]}
                """);
            await CatalogBuilder.BuildAsync(Path.Combine(folder, "catalog.json"), folder, "http://127.0.0.1:1/");

            var db = new LiteDbDataAccessLayer();
            // Single expects the build to leave exactly one .db file in the folder.
            db.Initialize(Directory.GetFiles(folder, "*.db").Single());
            using var updater = new Updater { Database = db };

            string[] Rows(AccessKeyLocker i_Keys) => UrlExtractionService.ExtractUrls(updater, i_Keys)
                .Select(i_X => string.Join("|", i_X.ProductName, i_X.Version, i_X.UrlType, i_X.Url, i_X.Domain)).OrderBy(i_X => i_X).ToArray();

            // The expected rows show the extraction rules. Query strings and fragments are cut and
            // the domain is lower-cased. Each URL inside one text value gives its own row. The UNC
            // path of Suite.Lan gives no row. Children report the parent's ProductName "Suite
            // Pro". Node properties carry an empty version, while download-level values carry the
            // download's version.
            var open = new[]
            {
                "Suite Pro||ForumUrl|https://forum.example.test/suite|forum.example.test",
                "Suite Pro||RemoteReleaseNotes|http://127.0.0.1/local|127.0.0.1",
                "Suite Pro||RemoteReleaseNotes|https://notes.example.test/app|notes.example.test",
                "Suite Pro|2.0|Download|https://Downloads.example.test/app/setup.exe|downloads.example.test",
                "Suite Pro|2.0|LearnMoreUrl|https://learn.example.test/app|learn.example.test",
            };
            Assert.Equal(open.OrderBy(i_X => i_X), Rows(new AccessKeyLocker(Array.Empty<string>())));
            // Suite.Beta's download appears only once the locker holds its key, which is given in
            // the form returned by Encryption.Encrypt("BetaKey").
            Assert.Equal(open.Append("Suite Pro|3.0|Download|https://beta.example.test/setup.exe|beta.example.test").OrderBy(i_X => i_X),
                Rows(new AccessKeyLocker(new[] { Encryption.Encrypt("BetaKey") })));
            // A null updater gives an empty result instead of throwing.
            Assert.Empty(UrlExtractionService.ExtractUrls(null, new AccessKeyLocker(Array.Empty<string>())));
        }
    }
}
