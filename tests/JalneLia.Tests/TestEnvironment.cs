using System;
using System.IO;
using System.Runtime.CompilerServices;
using JalneLia.Models;

namespace JalneLia.Tests
{
    /// <summary>
    /// Gives the whole test process a fresh, private user profile: XDG_DATA_HOME and HOME point into
    /// a temp folder (so the access-key store and settings files land there), and the download cache
    /// (ClrExtensions.DownloadCacheLocation) is a folder inside it. Removed when the process exits.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "JalneLiaTests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Initialize()
        {
            Directory.CreateDirectory(Path.Combine(Root, "data"));
            Directory.CreateDirectory(Path.Combine(Root, "cache"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("HOME", Root);
            ClrExtensions.DownloadCacheLocation = Path.Combine(Root, "cache");
            AppDomain.CurrentDomain.ProcessExit += (i_Sender, i_Args) =>
            {
                try { Directory.Delete(Root, true); } catch { }
            };
        }
    }
}
