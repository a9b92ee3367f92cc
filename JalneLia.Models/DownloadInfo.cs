using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalneLia.Models;
using JalneLia.Models.Interfaces;
using LiteDB;
using Newtonsoft.Json;

namespace Models
{
    /// <summary>
    /// One downloadable release of a node, stored inside the node's MetaData in the catalog.
    /// Version, dates and manifest are derived from the stored fields; the progress members are
    /// run-time only and never stored.
    /// </summary>
    public class DownloadInfo
    {
        public string DisplayName { get; set; }
        public string RemoteVersion { get; set; }
        public string RemoteDate { get; set; }
        public string RemoteLocation { get; set; }
        public long RemoteSize { get; set; }
        public string Checksum { get; set; }
        public string LocalFilename { get; set; }
        public string LocalRunCommand { get; set; }
        public string LocalUninstallCommand { get; set; }
        public bool IsaBaseLine { get; set; }
        public bool IsUpdate { get; set; }
        public Guid ParentGuid { get; set; }

        /// <summary>
        /// Properties of this download; they override those of its node and the node's ancestors.
        /// </summary>
        public Dictionary<string, PropertyValue> Properties { get; set; } = new Dictionary<string, PropertyValue>();

        /// <summary>
        /// RemoteVersion as a version ("1,2,3" is read as 1.2.3); null when missing or invalid.
        /// </summary>
        [JsonIgnore, BsonIgnore]
        public Version Version
        {
            get
            {
                return RemoteVersion.IsNotNullOrEmpty() && System.Version.TryParse(RemoteVersion.Replace(",", "."), out var version) ? version : null;
            }
        }

        /// <summary>
        /// RemoteDate read in the current culture (as it is written); DateTime.MinValue when unreadable.
        /// </summary>
        [JsonIgnore, BsonIgnore]
        public DateTime RemoteDateTime
        {
            get
            {
                return DateTime.TryParse(RemoteDate, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date) ? date : DateTime.MinValue;
            }
        }

        /// <summary>
        /// A baseline is a major release, so only baselines carry a major release date.
        /// </summary>
        [JsonIgnore, BsonIgnore]
        public DateTime? MajorReleaseDateTime
        {
            get { return IsaBaseLine ? RemoteDateTime : (DateTime?)null; }
        }

        [JsonIgnore, BsonIgnore]
        public bool IsManifest
        {
            get { return RemoteLocation.IsNotNullOrEmpty() && RemoteLocation.IsManifest(); }
        }

        /// <summary>
        /// The binaries listed in the manifest file RemoteLocation names, when it is a local or
        /// shared file; null for a single-file download or a manifest that cannot be read.
        /// </summary>
        [JsonIgnore, BsonIgnore]
        public MultiBinaryManifest Manifest
        {
            get { return IsManifest ? MultiBinaryManifest.Load(RemoteLocation.DeTokenize()) : null; }
        }

        [JsonIgnore, BsonIgnore]
        public string DownloadRate { get; set; }

        [JsonIgnore, BsonIgnore]
        public long DownloadBytesReceived { get; set; }

        [JsonIgnore, BsonIgnore]
        public bool IsCanceled { get; set; }

        /// <summary>
        /// Links this download to the node whose MetaData holds it and copies in the properties it
        /// inherits from that node and its ancestors (its own values win).
        /// </summary>
        public void PropagateProperties(Node i_Node)
        {
            ParentGuid = i_Node.Guid;
            if (Properties == null)
            {
                Properties = new Dictionary<string, PropertyValue>();
            }

            for (var node = i_Node; node != null; node = node._ParentNode)
            {
                if (node.Properties == null) continue;
                foreach (var property in node.Properties.Where(i_X => !Properties.ContainsKey(i_X.Key)))
                {
                    Properties.Add(property.Key, property.Value);
                }
            }
        }

        /// <summary>
        /// Where this download comes from and where it goes: the local file is
        /// &lt;download cache&gt;\&lt;node name&gt;\&lt;target or remote file name&gt;. A URL is split into
        /// server (scheme, host, port, folder), file and query.
        /// </summary>
        public IRemoteFile ToRemoteFile(string i_NodeName, string i_OptionalTargetFilename = null)
        {
            var location = RemoteLocation.DeTokenize() ?? string.Empty;
            var remoteFile = new DownloadInfoRemoteFile { Query = string.Empty };
            string remoteFilename;

            if (location.IsUrl())
            {
                var uri = new Uri(location);
                var path = uri.AbsolutePath;
                var slash = path.LastIndexOf('/');
                remoteFile.Server = new DefaultRemoteServer
                {
                    Server = uri.GetLeftPart(UriPartial.Authority) + path.Substring(0, Math.Max(slash, 0)),
                    Port = uri.IsDefaultPort ? -1 : uri.Port
                };
                remoteFile.File = path.Substring(slash + 1);
                remoteFile.Query = uri.Query;
                remoteFilename = Uri.UnescapeDataString(remoteFile.File);
            }
            else
            {
                var separator = location.LastIndexOfAny(new[] { '\\', '/' });
                remoteFile.Server = new DefaultRemoteServer { Server = separator < 0 ? string.Empty : location.Substring(0, separator) };
                remoteFile.File = location.Substring(separator + 1);
                remoteFilename = remoteFile.File;
            }

            remoteFile.LocalLocation = (i_OptionalTargetFilename.IsNotNullOrEmpty() ? i_OptionalTargetFilename : remoteFilename).ToLocalPath(i_NodeName);

            if (IsManifest)
            {
                // A downloaded manifest sits at LocalLocation; a shared one is read where it is.
                remoteFile.Manifest = MultiBinaryManifest.Load(remoteFile.LocalLocation) ?? Manifest;
            }

            return remoteFile;
        }
    }
}
