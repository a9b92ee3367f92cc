using System;
using System.IO;
using NLog;

namespace JalneLia.DAL.Helpers
{
    public static class DirectoryInfoExtensions
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Deletes the folder's files that match i_SearchPattern, except the one named i_KeepFileName
        /// (case ignored). On Linux the project's backslash paths become file names that carry their
        /// folder, so only the part after the last backslash is compared. A file that cannot be deleted
        /// (e.g. still open) is logged and left.
        /// </summary>
        public static void DeleteAllFiles(this DirectoryInfo i_Directory, string i_SearchPattern, string i_KeepFileName)
        {
            foreach (var file in i_Directory.GetFiles(i_SearchPattern))
            {
                var name = file.Name.Substring(file.Name.LastIndexOf('\\') + 1);
                if (name.Equals(i_KeepFileName, StringComparison.OrdinalIgnoreCase))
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
