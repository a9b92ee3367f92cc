/*
 * Tests the installer custom action that adds the "<RDS_ACCESS_KEY>" key to the updater's key
 * store. The first run must add the key and restart a running Updater.WPF process. A second run
 * must find the key and leave that process alone. A small C program named Updater.WPF gives the
 * action a real process to find by name. The finally block removes the added key and the temporary
 * folder.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Garrolor.Rds.Installer.CustomActions;
using JalneLia.Models;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace JalneLia.Tests
{
    [Collection("UserData")]
    public class CustomActionTests
    {
        [Fact]
        public void FirstRunAddsTheKeyAndRestartsTheUpdater_SecondRunDoesNot()
        {
            // A stand-in updater program that waits until it is killed.
            var folder = Directory.CreateTempSubdirectory().FullName;
            var program = Path.Combine(folder, "Updater.WPF");
            File.WriteAllText(program + ".c", "#include <unistd.h>\nint main(void) { for (;;) pause(); }\n");
            // This needs a C compiler named cc on the path. WaitForExit ensures the binary exists
            // before it is started, and pause() keeps the process alive until it is killed.
            Process.Start("cc", $"-o \"{program}\" \"{program}.c\"").WaitForExit();
            var updater = Process.Start(program);
            var lockedNode = new Node { AccessKeys = new List<string> { Encryption.Encrypt("<RDS_ACCESS_KEY>") } };
            // The key must not be in the store beforehand; otherwise the first run would take the
            // "already exists" branch.
            Assert.False(AccessKeyLocker.AccessKey.CanAccess(lockedNode));
            try
            {
                var first = new Session();
                Assert.Equal(ActionResult.Success, CustomActions.AddRdsAccessKeyAction(first));

                Assert.Contains("Access key not found, adding to updater...", first.Messages);
                Assert.True(AccessKeyLocker.AccessKey.CanAccess(lockedNode));
                Assert.True(updater.HasExited);
                // Single requires exactly one Updater.WPF process, so any other process of that
                // name on the machine fails the test.
                var restarted = Process.GetProcessesByName("Updater.WPF").Single();
                Assert.NotEqual(updater.Id, restarted.Id);

                var second = new Session();
                Assert.Equal(ActionResult.Success, CustomActions.AddRdsAccessKeyAction(second));

                Assert.Contains("Access key already exists", second.Messages);
                Assert.False(restarted.HasExited);
                Assert.Equal(restarted.Id, Process.GetProcessesByName("Updater.WPF").Single().Id);
                restarted.Kill();
            }
            finally
            {
                // Runs even when an assertion fails, so the key added by the first run never stays
                // in the shared key store.
                File.WriteAllLines(AccessKeyLocker.KeyStoreFile, File.ReadAllLines(AccessKeyLocker.KeyStoreFile).Where(i_Line => i_Line != lockedNode.AccessKeys[0]));
                Directory.Delete(folder, true);
            }
        }
    }
}
