using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using NLog;

namespace JalneLia.Models
{
    /// <summary>
    /// A download made of several binaries. The manifest file is JSON:
    /// { "Binaries": [ { "RemoteLocation": "https://host/app/a.dll", "LocalLocation": "App\\a.dll" } ] }.
    /// A relative LocalLocation is placed under the download cache.
    /// </summary>
    public class MultiBinaryManifest
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public List<ManifestBinary> Binaries { get; set; } = new List<ManifestBinary>();

        /// <summary>
        /// Null when the file does not exist or cannot be read.
        /// </summary>
        public static MultiBinaryManifest Load(string i_ManifestFilename)
        {
            if (i_ManifestFilename.IsNullOrEmpty() || !File.Exists(i_ManifestFilename))
            {
                return null;
            }

            try
            {
                var manifest = JsonConvert.DeserializeObject<MultiBinaryManifest>(File.ReadAllText(i_ManifestFilename));
                foreach (var binary in manifest.Binaries)
                {
                    if (binary.LocalLocation.IsNotNullOrEmpty() && !Path.IsPathRooted(binary.LocalLocation))
                    {
                        binary.LocalLocation = binary.LocalLocation.ToDownloadCache();
                    }
                }
                return manifest;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Could not read manifest (" + i_ManifestFilename + ")");
                return null;
            }
        }
    }

    public class ManifestBinary
    {
        public string RemoteLocation { get; set; }
        public string LocalLocation { get; set; }
    }
}
