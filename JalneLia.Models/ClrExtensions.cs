/*
 * Path, string, enum, version and dictionary helpers for an updater, mostly extension methods. The
 * download-cache, machine-settings and user-settings paths come from static properties that
 * callers can change; they are joined with a literal backslash and a fixed subfolder, so results
 * are Windows-style. The folder and file moves create missing parent directories first. The moves
 * and GrantAccess use Windows ACL and attribute APIs. Errors are handled in different ways: the
 * version and dictionary helpers swallow parse failures and return null or a default, while the
 * move helpers wrap failures in a new exception that carries both paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Models;

using NLog;

namespace JalneLia.Models
{
    public static class ClrExtensions
    {
        /// <summary>
        /// Used only by the three-argument ToVersion, to trace every version candidate it finds.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static readonly string DefaultDownloadCacheLocation = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Zentrix\Universal Updater\DownloadCache";

        #region Conversion

        /// <summary>
        /// A plain character swap with no other normalization, so "a\b\c" becomes "a/b/c".
        /// UnixToWin reverses it.
        /// </summary>
        public static string WinToUnix(this string i_Src)
        {
            return i_Src.Replace(@"\", @"/");
        }

        public static string UnixToWin(this string i_Src)
        {
            return i_Src.Replace(@"/", @"\");
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the unit reaches TB. For example,
        /// 1536 gives one division and "1.5 KB". Values of 1024 TB or more stay in TB. A negative
        /// size skips the loop and is shown in bytes.
        /// </summary>
        public static string ToMb(this long i_Size)
        {
            string[] sizes = new[] { "B", "KB", "MB", "GB", "TB" };
            double len = i_Size;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }

            // Adjust the format string to your preferences. For example "{0:0.#}{1}" would
            // show a single decimal place, and no space.
            return string.Format("{0:N1} {1}", len, sizes[order]);
        }

        #endregion

        #region Extensions

        /// <summary>
        /// Wall-clock timing with DateTime.Now, so a clock change during the action skews the
        /// result. If the action throws, the exception propagates and no time is returned.
        /// </summary>
        public static TimeSpan TimeAudit(Action i_WorkAction)
        {
            DateTime start = DateTime.Now;

            i_WorkAction();

            return DateTime.Now - start;
        }

        /// <summary>
        /// Null or empty input is returned as is. Otherwise four case-insensitive replacements are
        /// applied from the inside out: Name, LongName, ShortName, then Continent.
        /// </summary>
        public static string DeTokenize(this string i_String)
        {
            if (IsNullOrEmpty(i_String))
            {
                return i_String;
            }

            return Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(i_String, @"{Culture.Name}", Thread.CurrentThread.CurrentUICulture.Name,
               RegexOptions.IgnoreCase),
               @"{Culture.LongName}", Thread.CurrentThread.CurrentUICulture.TextInfo.CultureName,
               RegexOptions.IgnoreCase),
               @"{Culture.ShortName}", Thread.CurrentThread.CurrentUICulture.Parent.TwoLetterISOLanguageName.Equals("zh", StringComparison.InvariantCultureIgnoreCase) ? Thread.CurrentThread.CurrentUICulture.Name : Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName,
               RegexOptions.IgnoreCase),
               @"{Culture.Continent}", Helpers.GeoLocation.Current.Continent,
               RegexOptions.IgnoreCase);
        }

        public static string RemoveRoot(this string i_FullFilename)
        {
            // For "C:\a\b" the root is "C:\", so the result is "a\b". A relative path has an empty
            // root and comes back unchanged.
            string pathRoot = Path.GetPathRoot(i_FullFilename);

            return i_FullFilename.Substring(pathRoot.Length);
        }

        public static string DownloadCacheLocation { get; set; }

        public static string ToDownloadCache(this string i_File)
        {
            if (IsNullOrEmpty(DownloadCacheLocation))
            {
                DownloadCacheLocation = DefaultDownloadCacheLocation;
            }

            // A file name "x.zip" becomes "<cache>\x.zip". No separator check is made, so the
            // location should have no trailing backslash.
            return DownloadCacheLocation + @"\" + i_File;
        }

        public static string ToLocalPath(this string i_File, string i_LocalPath)
        {
            // First joins the local path, then puts it under the cache. So
            // "a.txt".ToLocalPath("pkg") gives "<cache>\pkg\a.txt".
            return (i_LocalPath + @"\" + i_File).ToDownloadCache();
        }

        public static string SettingsFolder { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public static string UserSettingsFolder { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>
        /// Both this and ToUserDataFilename put the file under the same fixed subfolder, one in the
        /// settable machine-wide folder and one in the user folder.
        /// </summary>
        public static string ToAppDataFilename(this string i_File)
        {
            return SettingsFolder + @"\Zentrix\Universal Updater\" + i_File;
        }

        public static string ToUserDataFilename(this string i_File)
        {
            return UserSettingsFolder + @"\Zentrix\Universal Updater\" + i_File;
        }

        public static string ToDownloadInfoPropertiesFilename(this string i_DownloadInfoFilename)
        {
            // The directory is dropped. "C:\d\info.xml" becomes "info.properties". The Full
            // variant keeps the directory and gives "C:\d\info.properties".
            return Path.GetFileNameWithoutExtension(i_DownloadInfoFilename) + ".properties";
        }

        public static string ToDownloadInfoManifestFilename(this string i_DownloadInfoFilename)
        {
            return Path.GetFileNameWithoutExtension(i_DownloadInfoFilename) + ".manifest";
        }

        public static string ToDownloadInfoPropertiesFullFilename(this string i_DownloadInfoFilename)
        {
            return Path.GetDirectoryName(i_DownloadInfoFilename) + @"\" + Path.GetFileNameWithoutExtension(i_DownloadInfoFilename) + ".properties";
        }

        [System.ComponentModel.Localizable(false)]
        public static string ToTitleCase(this string i_Value)
        {
            // A fixed en-US culture with user overrides off, so the result does not depend on the
            // machine's culture settings.
            var cultureInfo = new System.Globalization.CultureInfo("en-us", false);
            return cultureInfo.TextInfo.ToTitleCase(i_Value);
        }

        [System.ComponentModel.Localizable(false)]
        public static string GetEnumList<T>()
        {
            // T must be an enum type or Enum.GetNames throws. An enum with members A and B gives
            // "A, B".
            var names = Enum.GetNames(typeof(T));
            return string.Join(", ", names.Select(i_S => i_S.ToString()).ToArray());
        }

        public static bool IsUrl(this string i_Src)
        {
            // Only absolute URIs pass. A relative path such as "dir/file" returns false.
            return Uri.IsWellFormedUriString(i_Src, UriKind.Absolute);
        }

        public static bool IsManifest(this string i_Src)
        {
            return i_Src.EndsWith(".Manifest", StringComparison.InvariantCultureIgnoreCase);
        }

        [System.ComponentModel.Localizable(false)]
        public static bool IsFilename(this string i_Src)
        {
            // The pattern is not anchored, so it matches anywhere in the string. It needs a drive
            // letter, a colon, a backslash, then word, dot, backslash or whitespace characters.
            // "C:\temp\a.txt" matches; a UNC path does not.
            return Regex.IsMatch(i_Src, @"([a-zA-Z]{1}:)\\[\w\\.\d\s]+");
        }

        public static void CopyFolderTo(this string i_SourceFolder, string i_TargetFolder)
        {
            // The directory tree is rebuilt first so every file copy below has its parent folder.
            // The relative part is cut at the source length plus one separator, so the source must
            // not end with a backslash.
            foreach (string dirPath in Directory.GetDirectories(i_SourceFolder, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.Combine(i_TargetFolder, dirPath.Substring(i_SourceFolder.Length + 1)));
            }

            if (!System.IO.Directory.Exists(i_TargetFolder))
            {
                System.IO.Directory.CreateDirectory(i_TargetFolder);
            }

            //Copy all the files
            foreach (string newPath in Directory.GetFiles(i_SourceFolder, "*", SearchOption.AllDirectories))
            {
                // File.Copy is called without overwrite, so a file that already exists in the
                // target stops the copy with an exception partway through.
                File.Copy(newPath, Path.Combine(i_TargetFolder, newPath.Substring(i_SourceFolder.Length + 1)));
            }
        }

        public static void MoveFolderTo(this string i_SourceFolder, string i_TargetFolder)
        {
            DirectoryInfo info = new DirectoryInfo(i_SourceFolder);
            // Clears only the read-only flag on the source folder itself, not on its contents,
            // before the move.
            info.Attributes &= ~FileAttributes.ReadOnly; // &= NOT ReadOnly

            if (!System.IO.Directory.Exists(Path.GetDirectoryName(i_TargetFolder)))
            {
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(i_TargetFolder));
            }

            // Grants access on the target's parent, not on the moved folder. Directory.Move then
            // fails if the target already exists or is on another volume.
            GrantAccess(Path.GetDirectoryName(i_TargetFolder));

            System.IO.Directory.Move(i_SourceFolder, i_TargetFolder);
        }

        public static void MoveFileTo(this string i_SourceFile, string i_TargetFile)
        {
            try
            {
                if (!System.IO.Directory.Exists(Path.GetDirectoryName(i_TargetFile)))
                {
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(i_TargetFile));
                }
                // An existing target is overwritten by the move itself, so it stays when the move fails.
                System.IO.File.Move(i_SourceFile, i_TargetFile, true);
            }
            catch (Exception i_Exception)
            {
                // Every failure, including directory creation, is rethrown with both paths and the
                // original as inner exception.
                throw new Exception("Could not move " + i_SourceFile + " to " + i_TargetFile, i_Exception);
            }
        }

        private static void GrantAccess(string i_FullPath)
        {
            DirectoryInfo dInfo = new DirectoryInfo(i_FullPath);
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            // Adds an allow rule for the Everyone SID with read and execute. NoPropagateInherit
            // limits inheritance to the folder's direct files and subfolders, not deeper levels.
            dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                                            FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize,
                                                            InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                                                            PropagationFlags.NoPropagateInherit,
                                                            AccessControlType.Allow));
            dInfo.SetAccessControl(dSecurity);
        }

        /// <summary>
        /// Lazy depth-first walk that leaves out the root. Each folder's files come first, then
        /// each subfolder followed by its own contents. A root with f1 and sub\s1 yields f1, sub,
        /// s1.
        /// </summary>
        public static IEnumerable<FileSystemInfo> AllFilesAndFolders(this DirectoryInfo i_Dir)
        {
            foreach (FileInfo fi in i_Dir.GetFiles())
                yield return fi;

            foreach (DirectoryInfo di in i_Dir.GetDirectories())
            {
                yield return di;
                foreach (FileSystemInfo fsi in di.AllFilesAndFolders())
                    yield return fsi;
            }
        }

        public static T ToEnum<T>(this string i_Value, T i_DefaultValue) where T : struct
        {
            if (string.IsNullOrEmpty(i_Value))
            {
                return i_DefaultValue;
            }
            // Parsing ignores case. Numeric strings also parse, even to values that no member
            // defines.
            if (!Enum.TryParse<T>(i_Value, true, out T result))
            {
                return i_DefaultValue;
            }
            return result;
        }

        /// <summary>
        /// Fills only target properties that are still null from non-null source values of the same
        /// name; a target property that is not writable is skipped.
        /// </summary>
        public static void CopyPropertiesTo(this object fromObject, object toObject)
        {
            PropertyInfo[] toObjectProperties = toObject.GetType().GetProperties();
            foreach (PropertyInfo propTo in toObjectProperties)
            {
                // Properties are matched by name only, with no type check, so a source value of
                // another type makes SetValue throw.
                PropertyInfo propFrom = fromObject.GetType().GetProperty(propTo.Name);
                // We check if the object has the property we want. if not, it just move one, so it's safe
                if (propFrom != null && propTo.CanWrite)
                {
                    if (propFrom.GetValue(fromObject, null) != null)
                    {
                        // A non-nullable value-type property never reads as null, so it is never
                        // filled.
                        if (propTo.GetValue(toObject, null) == null)
                        {
                            // Only properties that have no value yet are filled.
                            propTo.SetValue(toObject, propFrom.GetValue(fromObject, null), null);
                        }
                    }
                }
            }
        }

        public static T? ToNullable<T>(this string i_S) where T : struct
        {
            T? result = null;
            try
            {
                // Null, empty and whitespace-only strings give null without trying a converter.
                if (!string.IsNullOrEmpty(i_S) && i_S.Trim().Length > 0)
                {
                    System.ComponentModel.TypeConverter conv = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
                    // Any conversion failure is swallowed and gives null, so "42" gives 42 for int
                    // but "abc" gives null.
                    result = (T)conv.ConvertFrom(i_S);
                }
            }
            catch
            {
            }
            return result;
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> i_Dictionary, TKey i_Key, TValue i_DefaultValue)
        {
            if (!i_Dictionary.TryGetValue(i_Key, out var value))
            {
                return i_DefaultValue;
            }
            return value;
        }

        /// <summary>
        /// Splits on whitespace outside quotes and keeps the quote characters inside the arguments.
        /// For a "b c" d the result is a, "b c" and d.
        /// </summary>
        public static string[] SplitArguments(this string i_CommandLine)
        {
            var result = new List<string>();

            var quoteChars = new[] { '\'', '"' };
            var builder = new List<char>();
            char? quoteUsed = null;
            char prevChar = ' ';
            for (int idx = 0; idx < i_CommandLine.Length; idx++)
            {
                var curChar = i_CommandLine[idx];

                // If we find a quote character
                if (quoteChars.Contains(curChar))
                {
                    // When the same quote character comes twice in a row and no quote is open, the
                    // second one opens a quote and is dropped from the output. If that quote kind
                    // is already open, the pair closes it.
                    if (prevChar == curChar)
                    {
                        // Doubled quote: reset prevChar
                        prevChar = ' ';
                        if (quoteUsed == null)
                        {
                            quoteUsed = curChar;
                            continue;
                        }
                        if (quoteUsed == curChar)
                        {
                            quoteUsed = null;
                        }
                    }
                    else if (quoteUsed != null)
                    {
                        // A quote of the other kind inside an open quote is kept as a literal
                        // character.
                        if (quoteUsed == curChar)
                        {
                            // If same quote type as start of quoted, then end
                            quoteUsed = null;
                        }
                    }
                    else
                    {
                        // begining of quote, flag the type
                        quoteUsed = curChar;
                    }
                } // If we find a white space outside of a quoted string, add param
                else if (char.IsWhiteSpace(curChar) && quoteUsed == null)
                {
                    // Leading or repeated whitespace leaves the builder empty; no empty argument is added.
                    if (builder.Count > 0)
                    {
                        result.Add(new string(builder.ToArray()));
                    }
                    builder.Clear();

                    prevChar = curChar;
                    continue;
                }

                // Quote characters also reach this point, so they become part of the argument.
                builder.Add(curChar);
                prevChar = curChar;
            }

            if (builder.Count > 0) // Handle remaining params
            {
                result.Add(new string(builder.ToArray()));
            }

            return result.ToArray();
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> i_Dictionary, TKey i_Key, Func<TValue> i_DefaultValueProvider)
        {
            // The provider is called only on a miss, including for an empty dictionary, so an
            // expensive default is built only when needed.
            if (!i_Dictionary.Any())
                return i_DefaultValueProvider();

            if (!(i_Dictionary.TryGetValue(i_Key, out var value)))
            {
                return i_DefaultValueProvider();
            }

            return value;
        }

        public static Version ToVersion(this FileVersionInfo i_FileVersionInfo)
        {
            // Built from the numeric file-version fields, not from the FileVersion string.
            return new Version(i_FileVersionInfo.FileMajorPart, i_FileVersionInfo.FileMinorPart, i_FileVersionInfo.FileBuildPart, i_FileVersionInfo.FilePrivatePart);
        }

        public static Version ToVersion(this string i_Version)
        {
            // Accepts the comma-separated form found in version resources, so "2,0,1,5" becomes
            // 2.0.1.5. Malformed or null input throws.
            return new Version(i_Version.Replace(",", "."));
        }

        public static Version ToVersion(this FileVersionInfo i_FileVersionInfo, Enums.VersionLocationTypes i_Location)
        {
            string tryParseString = string.Empty;
            Version fileVersion = null;
            Version productVersion = null;
            Version computedFileVersion = null;
            Version computedProductVersion = null;
            // Each of the four candidates is computed on its own, and a failure leaves only that
            // one null.
            try
            {
                fileVersion = ClrExtensions.ToVersion(i_FileVersionInfo.FileVersion);
            }
            catch { }
            try
            {
                productVersion = ClrExtensions.ToVersion(i_FileVersionInfo.ProductVersion);
            }
            catch { }
            try
            {
                computedFileVersion = new Version(i_FileVersionInfo.FileMajorPart, i_FileVersionInfo.FileMinorPart, i_FileVersionInfo.FileBuildPart, i_FileVersionInfo.FilePrivatePart);
            }
            catch { }
            try
            {
                computedProductVersion = new Version(i_FileVersionInfo.ProductMajorPart, i_FileVersionInfo.ProductMinorPart, i_FileVersionInfo.ProductBuildPart, i_FileVersionInfo.ProductPrivatePart);
            }
            catch { }
            Logger.Trace($@"   Found Product Version:
                              File={fileVersion}
                              Product={productVersion}
                              ComputedFile={computedFileVersion}
                              ComputedProduct={computedProductVersion}");
            try
            {
                // The chosen candidate can be null if its parse failed. A location not listed
                // falls through to 0.0.
                switch (i_Location)
                {
                    case Enums.VersionLocationTypes.File:
                        {
                            return fileVersion;
                        }
                    case Enums.VersionLocationTypes.Product:
                        {
                            return productVersion;
                        }
                    case Enums.VersionLocationTypes.ComputedFile:
                        {
                            return computedFileVersion;
                        }
                    case Enums.VersionLocationTypes.ComputedProduct:
                        {
                            return computedProductVersion;
                        }
                }
            }
            catch (Exception i_Exception)
            {
                throw new Exception("Trying to convert (" + tryParseString + ")", i_Exception);
            }
            return new Version();
        }

        /// <summary>
        /// Being an extension, it can be called on a null reference. A whitespace-only string
        /// counts as not empty.
        /// </summary>
        public static bool IsNullOrEmpty(this string i_S)
        {
            if (i_S == null)
            {
                return true;
            }
            if (i_S == string.Empty)
            {
                return true;
            }
            return false;
        }

        public static bool IsNotNullOrEmpty(this string i_S)
        {
            return IsNullOrEmpty(i_S) ? false : true;
        }

        /// <summary>
        /// Produces i_Int times i_Multiplier spaces, so 3.ToSpaces(2) gives six. Zero or negative
        /// counts give an empty string.
        /// </summary>
        public static string ToSpaces(this int i_Int, int i_Multiplier = 1)
        {
            var sBuilder = new StringBuilder();
            for (int i = 0; i < i_Int; i++)
            {
                for (int j = 0; j < i_Multiplier; j++)
                {
                    sBuilder.Append(' ');
                }
            }

            return sBuilder.ToString();
        }

        public static string TypeNormalize(this string i_Type)
        {
            // Only the exact name "System.Int", in any case, is mapped. Other names pass through
            // unchanged.
            if (i_Type.Equals("System.Int", StringComparison.InvariantCultureIgnoreCase))
                return "System.Int32";
            return i_Type;
        }

        public static void AppendDownloadInfo(this Exception i_Exception, DownloadInfo i_DownloadInfo)
        {
            try
            {
                // Each public property of DownloadInfo is added under its own name. An Add that
                // throws, such as for a duplicate key, is skipped, so a key already in Data keeps
                // its earlier value.
                var properties = typeof(DownloadInfo).GetProperties();

                foreach (PropertyInfo property in properties)
                {
                    var value = property.GetValue(i_DownloadInfo, null);

                    try
                    {
                        i_Exception.Data.Add(property.Name, value);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            // Unlike the loop above, this one has no outer try. The entries use the dictionary
            // keys, so a key equal to a property name keeps the property's value.
            foreach (var property in i_DownloadInfo.Properties)
            {
                try
                {
                    i_Exception.Data.Add(property.Key, property.Value.Value);
                }
                catch
                {
                }
            }
        }

        #region IsValidDirectoryPath

        /// <summary>
        /// Return false if path is null, empty, or Path.IsPathRooted(path) == false, 
        /// or path contains invalid characters 
        /// or Path.FullName throws for some other reason.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsValidDirectoryPath(string path)
        {
            // Check for null or empty or whitespace
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // Only the form of the path is checked. The directory does not have to exist.
            if (!Path.IsPathRooted(path))
            {
                return false;
            }

            // Check for characters that are invalid for use in a directory/file name
            char[] invalidChars = Path.GetInvalidPathChars();
            if (path.Any(c => invalidChars.Contains(c)))
            {
                return false;
            }

            // Check for other issues that GetFullPath might throw for
            try
            {
                // The result is discarded. The call only detects forms of path that GetFullPath
                // rejects.
                Path.GetFullPath(path);
            }
            catch
            {
                return false;
            }
            return true;
        }
        #endregion

        #endregion
    }
}
