// Stand-in for the Pri.LongPath package (not available here): long-path wrappers that hand on to System.IO,
// which has no MAX_PATH limit on .NET 10. Only the members the project calls.
namespace Pri.LongPath
{
    public static class File
    {
        public static void Copy(string source, string target, bool overwrite) => System.IO.File.Copy(source, target, overwrite);
        public static void Delete(string path) => System.IO.File.Delete(path);
        public static bool Exists(string path) => System.IO.File.Exists(path);
    }

    public static class Path
    {
        public static string Combine(string path1, string path2) => System.IO.Path.Combine(path1, path2);
        public static string GetDirectoryName(string path) => System.IO.Path.GetDirectoryName(path);
        public static string GetTempPath() => System.IO.Path.GetTempPath();
    }

    public static class Directory
    {
        public static bool Exists(string path) => System.IO.Directory.Exists(path);
        public static void CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);
        public static void Delete(string path, bool recursive) => System.IO.Directory.Delete(path, recursive);
    }

    public class FileInfo
    {
        private readonly System.IO.FileInfo _info;
        public FileInfo(string fileName) { _info = new System.IO.FileInfo(fileName); }
        public bool Exists => _info.Exists;
        public long Length => _info.Length;
    }
}
