/*
 * Round-trips data through LiteDbDataAccessLayer, using a fresh database file for each test. The
 * first test runs create, read (by id, all and predicate), update and delete on a Node that has a
 * child, a property and two download infos. The second closes the database, reopens the same file
 * through a DownloadInfoRemoteFile and checks that property Type values and System.Version fields
 * come back intact.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalneLia.DAL.LightDb;
using JalneLia.Models;
using JalneLia.Models.Interfaces;
using Xunit;

namespace JalneLia.Tests
{
    // LiteDB 5.0.21's shared BsonMapper can fail ("Collection was modified") when two threads first store
    // the same type at once, so the tests that store catalogs run one at a time with the catalog refresh tests.
    [Collection("UserData")]
    public class LiteDbStoreTests
    {
        /// <summary>
        /// A minimal IDataModel whose only payload is a four-part Version, so the reopen test can
        /// check that Version values persist exactly.
        /// </summary>
        public class Stamp : IDataModel { public int Id { get; set; } public Version Version { get; set; } }

        /// <summary>
        /// A GUID-based name under the test root, so no two tests ever open the same database file.
        /// </summary>
        private static string NewDbFile() => Path.Combine(TestEnvironment.Root, "store-" + Guid.NewGuid().ToString("N") + ".db");

        [Fact]
        public void Nodes_AreCreatedReadUpdatedAndDeleted()
        {
            using var db = new LiteDbDataAccessLayer();
            db.Initialize(NewDbFile());
            var a = Build.Node("A", Build.Download("2.1.0"), Build.Download("1.0")).With("Url", "http://127.0.0.1/a");
            Build.Node("A1", Build.Download("0.5")).Under(a);

            var idA = db.Create(a);
            var idB = db.Create(Build.Node("B"));

            // ReadAll gives no guaranteed order, so names are sorted before they are compared.
            Assert.Equal(new[] { "A", "B" }, db.ReadAll<Node>().Select(i_X => i_X.Name).OrderBy(i_X => i_X));
            var readA = db.Read<Node>(idA);
            Assert.Equal(a.Guid, readA.Guid);
            Assert.Equal("A1", Assert.Single(readA.Children).Name);
            Assert.Equal("http://127.0.0.1/a", readA.Properties["Url"].Value);
            // Download infos keep their insertion order, 2.1.0 before 1.0. "1.0" reads back as the
            // two-part Version(1, 0).
            Assert.Equal(new[] { new Version(2, 1, 0), new Version(1, 0) }, readA.DownloadInfos.Select(i_X => i_X.Version));
            Assert.Equal(idB, Assert.Single(db.Read<Node>(i_X => i_X.Name == "B")).Id);

            readA.Name = "A2";
            Assert.True(db.Update(readA));
            Assert.Equal("A2", db.Read<Node>(idA).Name);

            Assert.True(db.Delete(readA));
            Assert.True(db.Delete<Node>(idB));
            Assert.Empty(db.ReadAll<Node>());
        }

        [Fact]
        public void TypeAndVersionValues_SurviveReopeningThroughARemoteFile()
        {
            var file = NewDbFile();
            int nodeId, stampId;
            // The using block disposes this instance and releases the file before the second
            // instance opens it.
            using (var db = new LiteDbDataAccessLayer())
            {
                db.Initialize(file);
                nodeId = db.Create(Build.Node("Typed").With("List", "[\"x\"]", typeof(List<string>)).With("Plain", "p"));
                stampId = db.Create(new Stamp { Version = new Version(1, 2, 3, 4) });
            }

            using var reopened = new LiteDbDataAccessLayer();
            reopened.Initialize(new DownloadInfoRemoteFile { LocalLocation = file });

            var node = reopened.Read<Node>(nodeId);
            Assert.Equal(typeof(List<string>), node.Properties["List"].Type);
            // A property stored without a type reads back with a null Type.
            Assert.Null(node.Properties["Plain"].Type);
            // The stored JSON text turns back into a List<string> through the saved type.
            Assert.Equal(new List<string> { "x" }, node.GetObjectProperty("List", null, null));
            Assert.Equal(new Version(1, 2, 3, 4), reopened.Read<Stamp>(stampId).Version);
        }
    }
}
