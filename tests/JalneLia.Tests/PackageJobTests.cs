/*
 * Drives UpdaterDal's download, install, uninstall and launch jobs end to end on Linux. The jobs
 * run /bin/sh scripts that write their working folder and arguments to a file. One loopback
 * server, started lazily and shared by every test, serves stored text under /files and a stream
 * under /slow that stalls until the test releases it. Each test owns a folder under /tmp with an
 * app subfolder as its install path. Package builds an AppPackage for that folder, and Track
 * records its State changes in order. Dispose removes the folder and any download files written
 * into the working folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JalneLia.DAL;
using JalneLia.DAL.Helpers;
using JalneLia.DAL.Interfaces;
using JalneLia.Models;
using JalneLia.Models.Properties;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

namespace JalneLia.Tests
{
    // UpdaterDal's package jobs with /bin/sh scripts and a 127.0.0.1 server; paths are lower case as the jobs lower-case programs
    public class PackageJobTests : IDisposable
    {
        /// <summary>
        /// This default location is never fetched. Tests that install or uninstall put the download
        /// in place themselves through Downloaded.
        /// </summary>
        private const string Url = "http://127.0.0.1/app/setup.bin";
        /// <summary>
        /// The expected checksum error is read from the resources, so the assertions follow the
        /// same text the jobs set.
        /// </summary>
        private static readonly string Corrupt = Resources.UpdaterDal_DownloadFromWeb_Invalid_or_corrupt_installer__Refresh_and_try_again;
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Maps a file name to its response text for /files. It is static because every test
        /// instance shares the one server.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> Served = new();
        /// <summary>
        /// Holds one completion source per slow download name. The /slow handler waits on it after
        /// sending its first chunk.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TaskCompletionSource> Releases = new();
        /// <summary>
        /// Lazy starts the server once, on first use. Every later caller awaits the same task and
        /// gets the same base URL.
        /// </summary>
        private static readonly Lazy<Task<string>> Server = new(StartServer);
        private readonly string _dir = "/tmp/jljobs-" + Guid.NewGuid().ToString("N");
        private readonly UpdaterDal _dal = new(null, new WebConfiguration());
        /// <summary>
        /// Download files written by Downloaded lie outside _dir, so Dispose deletes them one by
        /// one.
        /// </summary>
        private readonly List<string> _downloads = new();

        public PackageJobTests() => Directory.CreateDirectory(App);

        public void Dispose()
        {
            // The recursive delete also removes the scripts, their .args files and the app folder.
            Directory.Delete(_dir, true);
            _downloads.ForEach(File.Delete);
        }

        private string App => _dir + "/app";

        private static async Task<string> StartServer()
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            var app = builder.Build();
            app.MapGet("/files/{name}", (string name) => Served.TryGetValue(name, out var text) ? Results.Text(text) : Results.NotFound());
            app.MapGet("/slow/{name}", async (string name, HttpContext i_Context) =>
            {
                // Content-Length announces all four 8192-byte chunks, 32768 bytes, up front. The
                // download therefore stays open while the handler waits after the first chunk.
                i_Context.Response.ContentLength = 4 * 8192;
                for (var i = 0; i < 4; i++) // the test releases the rest
                {
                    await i_Context.Response.Body.WriteAsync(new byte[8192]);
                    await i_Context.Response.Body.FlushAsync();
                    // After the first chunk the handler waits for the release or for Timeout. The
                    // remaining chunks then follow 50 ms apart.
                    await (i == 0 ? Release(name).Task.WaitAsync(Timeout) : Task.Delay(50));
                }
            });
            await app.StartAsync();
            return app.Urls.First();
        }

        /// <summary>
        /// GetOrAdd gives the handler and the test the same completion source, whichever of them
        /// asks first.
        /// </summary>
        private static TaskCompletionSource Release(string i_Name) => Releases.GetOrAdd(i_Name, i_X => new TaskCompletionSource());

        private static async Task<string> Serve(string i_Name, string i_Content)
        {
            Served[i_Name] = i_Content;
            return await Server.Value + "/files/" + i_Name;
        }

        /// <summary>
        /// Arguments come in remote/local pairs, and each pair becomes one Binaries entry.
        /// Backslashes in the local path are doubled for JSON, so a local path id\a.bin is written
        /// as id\\a.bin and parses back to id\a.bin.
        /// </summary>
        private static string Manifest(params string[] i_RemoteLocal) => "{\"Binaries\":[" + string.Join(",", i_RemoteLocal.Chunk(2)
            .Select(i_X => $"{{\"RemoteLocation\":\"{i_X[0]}\",\"LocalLocation\":\"{i_X[1].Replace("\\", "\\\\")}\"}}")) + "]}";

        // A script that writes its folder and arguments, one a line, to <file>.args
        private string Script(string i_Name, string i_Extra = "")
        {
            var file = _dir + "/" + i_Name;
            // The script writes to a .tmp file and then renames it, so anything polling for the
            // .args file never reads it half written.
            File.WriteAllText(file, $"#!/bin/sh\nprintf '%s\\n' \"$PWD\" \"$@\" > '{file}.tmp' && mv '{file}.tmp' '{file}.args'\n{i_Extra}\n");
            // User read and execute bits are enough to run the file directly through its #! line.
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            return file;
        }

        /// <summary>
        /// Returns null when the script never ran, which the refusal tests rely on.
        /// </summary>
        private static string[] Args(string i_Script) => File.Exists(i_Script + ".args") ? File.ReadAllLines(i_Script + ".args") : null;

        private static async Task WaitFor(Func<bool> i_Condition)
        {
            // Polls every 100 ms and gives up silently after Timeout. The assertions that follow
            // then report the failure.
            for (var watch = Stopwatch.StartNew(); !i_Condition() && watch.Elapsed < Timeout;) await Task.Delay(100);
        }

        /// <summary>
        /// Extra properties come as name/value pairs, for example "ProcessName", name. The node
        /// properties and the package fields both point at the test's app folder and app.bin.
        /// </summary>
        private AppPackage Package(string i_Location = Url, string i_Checksum = "NONE", params string[] i_Properties)
        {
            var node = Build.Node("Job" + Guid.NewGuid().ToString("N"), Build.Download("2.0", i_Location, i_Checksum: i_Checksum))
                .With("InstallPath", App).With("IdentifyingFile", "app.bin");
            for (var i = 0; i < i_Properties.Length; i += 2) node.With(i_Properties[i], i_Properties[i + 1]);
            var package = Build.Package(node);
            package.InstallPath = App;
            package.IdentifyingFile = "app.bin";
            return package;
        }

        /// <summary>
        /// The cache path the download is expected to use, derived from the package's download info
        /// and its node name.
        /// </summary>
        private static string Local(AppPackage i_Package) => i_Package.DownloadInfo.ToRemoteFile(i_Package.DbNode.Name).LocalLocation;

        // InstallUpdate checks the download under its backslash name: on Linux a file of the working folder
        private string Downloaded(AppPackage i_Package)
        {
            // The file lies outside _dir, so its path is recorded for Dispose to delete.
            _downloads.Add(Local(i_Package).UnixToWin());
            File.WriteAllText(_downloads[^1], "123456789"); // CRC-32 CBF43926
            return _downloads[^1];
        }

        private static List<ProductStates> Track(AppPackage i_Package)
        {
            List<ProductStates> states = new();
            // State values are read inside the handler, so each entry is the state at the time of
            // that change. States set before Track is called are not included.
            i_Package.PropertyChanged += (i_S, i_E) => { if (i_E.PropertyName == "State") states.Add(i_Package.State); };
            return states;
        }

        /// <summary>
        /// Records Show and Close calls instead of displaying anything. The test presets
        /// WasCanceled as the answer to the prompt, and ProcessToTerminate keeps the last process
        /// the job passed in.
        /// </summary>
        private class TerminateWindow : IProcessTerminateWindow
        {
            public Process ProcessToTerminate { get; set; }
            public bool WasCanceled { get; set; }
            public List<string> Calls { get; } = new();
            public void Show() => Calls.Add("Show");
            public void Close() => Calls.Add("Close");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task DownloadUpdate_FromWeb_FillsTheCacheWithTheFileOrManifest(bool i_Manifest)
        {
            var id = Guid.NewGuid().ToString("N");
            var location = await Serve(id + ".bin", "123456789");
            // In the manifest case the package points at a served manifest. It lists the first
            // file and a second one with the text "second", with local paths under a folder named
            // by the id.
            if (i_Manifest) location = await Serve(id + ".manifest", Manifest(location, id + "\\a.bin", await Serve(id + "b", "second"), id + "\\b.bin"));
            var package = Package(location, "CBF43926"); // CRC-32 of "123456789"
            var (states, busy) = (Track(package), new List<bool>());

            // busy.Add collects the busy flags, which are expected to be true at the start and
            // false at the end.
            await _dal.DownloadUpdate(package, busy.Add, null, ProductStates.ReadyForInstall).WaitAsync(Timeout);

            // For a manifest, the expected files are the local paths listed by the package's
            // remote file. Otherwise there is one cached file.
            var files = i_Manifest ? package.DownloadInfo.ToRemoteFile(package.DbNode.Name).Manifest.Binaries.Select(i_X => i_X.LocalLocation) : new[] { Local(package) };
            Assert.Equal(new[] { "123456789", "second" }.Take(i_Manifest ? 2 : 1), files.Select(File.ReadAllText));
            Assert.Equal(new[] { ProductStates.Downloading, ProductStates.ReadyForInstall }, states);
            Assert.Equal(new[] { true, false }, busy);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task DownloadUpdate_FromWeb_BadChecksumOrErrorDeletesAndMarksUnknown(bool i_Missing)
        {
            var id = Guid.NewGuid().ToString("N");
            // The missing case points at a name that was never served, so the server answers 404.
            // The other case serves real content under a zero checksum that does not match.
            var package = Package(i_Missing ? await Server.Value + "/files/" + id : await Serve(id, "123456789"), "00000000");
            var states = Track(package);

            var failure = await Record.ExceptionAsync(() => _dal.DownloadUpdate(package, null, null).WaitAsync(Timeout));

            Assert.False(File.Exists(Local(package)));
            Assert.Equal(new[] { ProductStates.Downloading, ProductStates.Unknown }, states);
            // Only the 404 fails with WebClientDownloadException, and its innermost message
            // becomes the error. The checksum mismatch sets the corrupt-installer message instead.
            Assert.Equal(i_Missing, failure is WebClientDownloadException);
            Assert.Equal(i_Missing ? failure.GetBaseException().Message : Corrupt, package.ErrorStateMessage);
        }

        [Fact]
        public async Task DownloadCancelUpdate_StopsADownloadThatReportsProgress()
        {
            var name = Guid.NewGuid().ToString("N");
            // The slow endpoint stalls after its first chunk, so the download is caught partway
            // with some bytes already received.
            var package = Package(await Server.Value + "/slow/" + name);
            var download = _dal.DownloadUpdate(package, null, null);
            await WaitFor(() => package.DownloadInfo.DownloadBytesReceived > 0);

            Assert.Equal((ProductStates.Downloading, true), (package.State, package.DownloadInfo.DownloadBytesReceived > 0));
            // Only the trailing B of the rate text is checked.
            Assert.EndsWith("B", package.DownloadInfo.DownloadRate);
            await _dal.DownloadCancelUpdate(package);
            Release(name).SetResult(); // .NET's WebClient ends a started response before it cancels
            await download.WaitAsync(Timeout);

            // A cancel is not an error: the partial file is gone, the state returns to
            // InstallAvailable and no message is set.
            Assert.False(File.Exists(Local(package)));
            Assert.Equal(ProductStates.InstallAvailable, package.State);
            Assert.Null(package.ErrorStateMessage);
        }

        // ClrExtensions.IsFilename takes only "X:\..." paths; on Linux that is a file name in _dir
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task DownloadUpdate_FromLan_CopiesTheFileOrTheManifestBinaries(bool i_Manifest)
        {
            var location = _dir + "/c:\\share\\" + (i_Manifest ? "app.manifest" : "setup.bin");
            var cached = Path.GetFileName(_dir) + "\\a.bin";
            File.WriteAllText(_dir + "/a.bin", "first");
            File.WriteAllText(location, i_Manifest ? Manifest(_dir + "/a.bin", cached) : "setup");
            var package = Package(location);
            var states = Track(package);

            await _dal.DownloadUpdate(package, null, null, ProductStates.ReadyForInstall).WaitAsync(Timeout);

            Assert.Equal(i_Manifest ? "first" : "setup", File.ReadAllText(i_Manifest ? cached.ToDownloadCache() : Local(package)));
            Assert.Equal(new[] { ProductStates.Downloading, ProductStates.ReadyForInstall }, states);
        }

        [Fact]
        public async Task InstallUpdate_RunsTheInstallerWithTokensAfterTheUninstall()
        {
            // The script appends "install" to the order file and creates app.bin, so the package
            // is detected as installed afterwards.
            var installer = Script("install.sh", $"echo install >> {_dir}/order; touch {App}/app.bin");
            var package = Package(Url, "CBF43926");
            Downloaded(package);
            // the program path in other letter case, as "Program Files" is written, is still cut from the arguments
            package.DownloadInfo.LocalRunCommand = installer.Replace("install.sh", "Install.sh") + " ::hexinstaller:: ::target:: ::identifyingfile:: ::IdentifyingFile.Full::";
            var states = Track(package);

            // The uninstall callback writes to the same order file, which shows that it runs
            // before the installer.
            await _dal.InstallUpdate(package, () => File.AppendAllTextAsync(_dir + "/order", "uninstall\n"), new TerminateWindow()).WaitAsync(Timeout);

            var args = Args(installer);
            // args[0] is the working folder and args[1] the ::hexinstaller:: value. Here
            // ::target:: expands to the download's backslash path, followed by the identifying
            // file name and its full path under the install folder.
            Assert.EndsWith("\\Update.Installer.exe", args[1]);
            Assert.Equal(new[] { Local(package).UnixToWin(), "app.bin", App + "\\app.bin" }, args.Skip(2));
            Assert.Equal(new[] { "uninstall", "install" }, File.ReadAllLines(_dir + "/order"));
            Assert.Equal(ProductStates.Installing, states[0]);
            Assert.True(package.IsInstalled); // detected again after the installer
        }

        [Theory]
        [InlineData("checksum")]
        [InlineData("sanitizer")]
        [InlineData("noprocess")]
        public async Task InstallUpdate_RefusesBadChecksumFileNameOrMissingProcessName(string i_Case)
        {
            // The & in the script name is expected to be refused with IllegalCharacterException
            // before anything runs.
            var installer = Script(i_Case == "sanitizer" ? "inst&all.sh" : "install.sh");
            var package = Package(Url, i_Case == "checksum" ? "00000000" : "NONE");
            package.DownloadInfo.LocalRunCommand = installer + " /S";
            // Without IdentifyingFile the job has no process name, so it fails after the uninstall
            // step but before the installer.
            if (i_Case == "noprocess") package.DbNode.Properties.Remove("IdentifyingFile");
            package.UpdateStatus(ProductStates.ReadyForInstall);
            var (uninstalled, download) = (false, Downloaded(package));

            // The callback sets uninstalled, which records whether the uninstall step ran.
            // Task.FromResult wraps the value of the assignment.
            var failure = await Record.ExceptionAsync(() => _dal.InstallUpdate(package, () => Task.FromResult(uninstalled = true), new TerminateWindow()));

            Assert.Null(Args(installer));
            // a bad checksum deletes the download, not the installer that runs it
            Assert.Equal((i_Case == "noprocess", i_Case == "checksum", i_Case == "sanitizer", true), (uninstalled, !File.Exists(download), failure is IllegalCharacterException, File.Exists(installer)));
            // Each case has its own message: the corrupt text for the checksum, the process-name
            // text for the missing property, and none for the sanitizer. With no message the state
            // stays ReadyForInstall; with one it becomes Unknown.
            var message = i_Case == "checksum" ? Corrupt : i_Case == "noprocess" ? package.DisplayName + " cannot be installed because no process name was configured" : null;
            Assert.Equal(message, package.ErrorStateMessage);
            Assert.Equal(message == null ? ProductStates.ReadyForInstall : ProductStates.Unknown, package.State);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task InstallUpdate_AsksTheRunningProcessToCloseThroughTheWindow(bool i_Cancel)
        {
            // A unique name, "jl" plus eight hex characters, for a copy of sleep, so only this
            // test's processes match the configured ProcessName.
            var name = "jl" + Guid.NewGuid().ToString("N")[..8];
            File.Copy("/bin/sleep", _dir + "/" + name);
            using var running = Process.Start(_dir + "/" + name, "300");
            // A second instance of the same program, so the job has to handle more than one
            // running process.
            using var second = Process.Start(_dir + "/" + name, "300");
            var installer = Script("install.sh", $"echo run >> {_dir}/runs");
            // AlwaysForceTerminateProcess is "false" only in the cancel case. ProcessName points
            // the job at the two copies.
            var package = Package(Url, "NONE", "ProcessName", name, "AlwaysForceTerminateProcess", i_Cancel ? "false" : "true");
            package.DownloadInfo.LocalRunCommand = installer;
            var window = new TerminateWindow { WasCanceled = i_Cancel };
            try
            {
                await _dal.InstallUpdate(package, null, window).WaitAsync(Timeout);

                Assert.Equal(i_Cancel ? 2 : 4, window.Calls.Count); // Show and Close for each instance asked
                Assert.Contains(window.ProcessToTerminate.Id, new[] { running.Id, second.Id });
                Assert.Equal(i_Cancel ? 0 : 1, File.Exists(_dir + "/runs") ? File.ReadAllLines(_dir + "/runs").Length : 0); // one install for all instances
                // When canceled, at least one copy is still running. Otherwise both have exited.
                Assert.Equal(i_Cancel, !running.HasExited || !second.HasExited);
                Assert.Equal(ProductStates.InstallAvailable, package.State); // detected again, not left Uninstalling
            }
            finally
            {
                // Kills any copy still running, so no sleep process outlives the test whatever the
                // asserts found.
                if (!running.HasExited) running.Kill();
                if (!second.HasExited) second.Kill();
            }
        }

        [Fact]
        public async Task UninstallPackage_RunsTheCommandWithTokensAndCleansTheCache()
        {
            var uninstaller = Script("uninstall.sh");
            var package = Package();
            var states = Track(package);
            // Creates the package's cache folder so the test can see the uninstall remove it.
            Directory.CreateDirectory(package.Identity.ToDownloadCache());
            var posted = false;

            await _dal.UninstallPackage(package, uninstaller + " ::target:: ::TargetPath::", true, () => posted = true).WaitAsync(Timeout);

            // The working folder is the temp path without its trailing slash. ::target:: becomes
            // the full app.bin path and ::TargetPath:: the install folder.
            Assert.Equal(new[] { Path.GetTempPath().TrimEnd('/'), App + "/app.bin", App }, Args(uninstaller));
            Assert.Equal(new[] { ProductStates.Uninstalling, ProductStates.NotInstalled }, states);
            Assert.False(Directory.Exists(package.Identity.ToDownloadCache()));
            Assert.True(posted);
        }

        [Theory]
        [InlineData("::bundleuninstall:: not-a-guid /quiet", false)]
        [InlineData("/missing/uninstall.sh ::target::", true)]
        public async Task UninstallPackage_SkipsABadBundleGuidAndMarksAFailingCommand(string i_Command, bool i_Fails)
        {
            var package = Package();
            var posted = false;

            // A bad bundle GUID is skipped without an exception and the state stays
            // InstallAvailable. A command whose program does not exist throws, sets Unknown and
            // stores the innermost message. The callback runs in neither case.
            var failure = await Record.ExceptionAsync(() => _dal.UninstallPackage(package, i_Command, true, () => posted = true));

            Assert.Equal((i_Fails, i_Fails ? ProductStates.Unknown : ProductStates.InstallAvailable), (failure != null, package.State));
            Assert.Equal(failure?.GetBaseException().Message, package.ErrorStateMessage);
            Assert.False(posted);
        }

        [Fact]
        public async Task OpenPackage_StartsTheLaunchCommandWithItsTokens()
        {
            var launcher = Script("launch.sh");
            var package = Package(Url, "NONE", "LocalLaunchCommand", launcher + " ::target:: --dir ::targetpath::", "LocalLaunchAsAdmin", "False");

            await _dal.OpenPackage(package);

            // The launched script runs on its own, so the test polls for its .args file instead of
            // assuming it is already written.
            await WaitFor(() => Args(launcher) != null);
            // The working folder is _dir, the script's own folder, and the two tokens expand to
            // the app.bin path and the install folder.
            Assert.Equal(new[] { _dir, App + "/app.bin", "--dir", App }, Args(launcher));
        }

        [Theory]
        [InlineData(null, false)] // no command, no identifying file: logged only
        [InlineData("::target:: && echo ::targetpath::", true)]
        public async Task OpenPackage_SkipsAMissingFileAndRefusesInjection(string i_Command, bool i_Refused)
        {
            // Without a command only the default node properties are set. With one, the && joined
            // to the tokens forms a command line that is expected to be refused.
            var package = Package(Url, "NONE", i_Command == null ? new string[0] : new[] { "LocalLaunchCommand", i_Command });

            var failure = await Record.ExceptionAsync(() => _dal.OpenPackage(package));

            Assert.Equal(i_Refused ? typeof(IllegalCharacterException) : null, failure?.GetType());
        }
    }
}
