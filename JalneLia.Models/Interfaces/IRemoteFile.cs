namespace JalneLia.Models.Interfaces
{
    /// <summary>
    /// A file on a server and the full local file name it is fetched to. Query is appended verbatim
    /// to the file's URL; a manifest makes it a download of several binaries.
    /// </summary>
    public interface IRemoteFile
    {
        string LocalLocation { get; set; }
        IRemoteServer Server { get; set; }
        string File { get; set; }
        string Query { get; set; }
        MultiBinaryManifest Manifest { get; set; }
    }
}
