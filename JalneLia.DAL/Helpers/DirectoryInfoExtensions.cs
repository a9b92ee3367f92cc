using System;
using System.IO;
using System.Linq;
using NLog;

namespace JalneLia.DAL.Helpers
{
    public static class DirectoryInfoExtensions
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Deletes the folder's files that match i_SearchPattern, except the one named i_KeepFileName
        /// (case ignored). On Linux the project's backslash paths become file names that carry their
        /// folder, so only the part after the last backslash is compared, and only files that carry the
        /// same folder as the kept one are deleted (not others of the parent folder). A file that cannot
        /// be deleted (e.g. still open) is logged and left.
        /// </summary>
        public static void DeleteAllFiles(this DirectoryInfo i_Directory, string i_SearchPattern, string i_KeepFileName)
        {
            var files = i_Directory.GetFiles(i_SearchPattern);
            var keep = files.FirstOrDefault(i_X => i_X.Name.Substring(i_X.Name.LastIndexOf('\\') + 1).Equals(i_KeepFileName, StringComparison.OrdinalIgnoreCase));
            var folder = keep?.Name.Substring(0, keep.Name.LastIndexOf('\\') + 1) ?? string.Empty;
            foreach (var file in files)
            {
                var name = file.Name.Substring(file.Name.LastIndexOf('\\') + 1);
                if (name.Equals(i_KeepFileName, StringComparison.OrdinalIgnoreCase) || !file.Name.Substring(0, file.Name.Length - name.Length).Equals(folder, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    file.Delete();
                    Logger.Trace("  Deleted (" + file.FullName + ")");
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "  Could not delete (" + file.FullName + ")");
                }
            }
        }
    }
}
