using JalneLia.Models.Interfaces;

namespace JalneLia.Models
{
    /// <summary>
    /// The remote file a DownloadInfo describes (built by DownloadInfo.ToRemoteFile).
    /// </summary>
    public class DownloadInfoRemoteFile : IRemoteFile
    {
        public string LocalLocation { get; set; }
        public IRemoteServer Server { get; set; }
        public string File { get; set; }
        public string Query { get; set; }
        public MultiBinaryManifest Manifest { get; set; }
    }
}
