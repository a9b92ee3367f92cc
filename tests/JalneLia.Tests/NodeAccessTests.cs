using System;
using System.IO;
using System.Linq;
using JalneLia.Models;
using Xunit;

namespace JalneLia.Tests
{
    [Collection("UserData")]
    public class NodeAccessTests
    {
        [Fact]
        public void AccessKeys_FromTheStoreOpenLockedNodes()
        {
            var key = "Key-" + Guid.NewGuid();
            var root = Build.Node("Suite");
            var locked = Build.Node("Suite.Locked", Build.Download("1.0")).Under(root);
            locked.AccessKeys = new() { Encryption.Encrypt(key) };
            Build.Node("Suite.Open", Build.Download("1.0")).Under(root);
            Build.Node("Suite.Open.Deep").Under(locked);

            Assert.Equal(new[] { "Suite", "Suite.Open.Deep", "Suite.Open" }, new[] { root }.TraverseNodes(AccessKeyLocker.AccessKey.CanAccess).Select(i_X => i_X.Name));
            Assert.False(locked.HasAvailableDownloads);
            Assert.True(locked.HasAnyAvailableDownloads);
            Assert.True(AccessKeyLocker.AccessKey.CanAccessSingleKey(locked, key));
            Assert.False(AccessKeyLocker.AccessKey.CanAccessSingleKey(locked, "other"));

            Directory.CreateDirectory(Path.GetDirectoryName(AccessKeyLocker.KeyStoreFile));
            File.AppendAllLines(AccessKeyLocker.KeyStoreFile, new[] { Encryption.Encrypt(key) });
            try
            {
                Assert.Single(locked.AccessibleDownloadInfos);
                Assert.True(AccessKeyLocker.AccessKey.CanAccess(Encryption.Encrypt(key)));
            }
            finally
            {
                File.WriteAllLines(AccessKeyLocker.KeyStoreFile, File.ReadAllLines(AccessKeyLocker.KeyStoreFile).Where(i_X => i_X != Encryption.Encrypt(key)));
            }
        }
    }
}
