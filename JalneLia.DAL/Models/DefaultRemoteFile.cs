/*
 * Describes one remote file by server, name, query and manifest, and pairs it with the local
 * folder it is saved to.
 */
using System.IO;
using System.Runtime.CompilerServices;
using JalneLia.DAL;
using JalneLia.Models;
using JalneLia.Models.Interfaces;
using NLog;

namespace JalneLia.DAL.Models
{
    public class DefaultRemoteFile : IRemoteFile
    {
        public string LocalLocation { get; set; }

        public IRemoteServer Server { get; set; }
        public string File { get; set; }
        public string Query { get; set; }
        public MultiBinaryManifest Manifest { get; set; }

        public string GetLocalFullFilename()
        {
            // Joins with a literal backslash, so "C:\dl" and "a.bin" give "C:\dl\a.bin", while a
            // folder that already ends in a backslash gives a doubled one.
            return LocalLocation + "\\" + this.File;
        }
    }
}
