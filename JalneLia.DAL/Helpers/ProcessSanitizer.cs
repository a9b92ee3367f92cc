using System.Diagnostics;
using System.IO;
using System.Linq;
using JalneLia.Models;

namespace JalneLia.DAL.Helpers
{
    /// <summary>
    /// Checks the programs and command lines the catalog asks to run. Any violation throws
    /// IllegalCharacterException. The character rules are the same on every platform.
    /// </summary>
    public static class ProcessSanitizer
    {
        // Shell command separators, redirections, escapes and wildcards; never part of a program's file name.
        private static readonly char[] FilenameCharacters = { '&', '|', ';', '<', '>', '^', '`', '"', '*', '?' };

        // Command chaining and redirection; arguments may hold quotes, ';', '%' and the like.
        private static readonly char[] ArgumentCharacters = { '&', '|', '<', '>', '^', '`' };

        /// <summary>
        /// A program file name, optionally in one pair of double quotes (Process accepts that form).
        /// Rejects shell metacharacters, wildcards, control characters and the platform's invalid path
        /// characters.
        /// </summary>
        public static void ValidateFilename(string i_FileName)
        {
            var fileName = Unquote(i_FileName);
            if (fileName.IsNullOrEmpty() || fileName.Trim().Length == 0)
            {
                throw new IllegalCharacterException("No program file name given");
            }

            if (fileName.Any(i_C => char.IsControl(i_C) || FilenameCharacters.Contains(i_C) || Path.GetInvalidPathChars().Contains(i_C)))
            {
                throw new IllegalCharacterException($"The program file name ({i_FileName}) contains illegal characters");
            }
        }

        /// <summary>
        /// A bare file name (no folder, drive or ".."), valid as a program file name.
        /// </summary>
        public static void ValidateBundleInstallerName(string i_Name)
        {
            if (i_Name.IsNullOrEmpty() || i_Name.IndexOfAny(new[] { '\\', '/', ':' }) >= 0 || i_Name.Contains("..") ||
                i_Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new IllegalCharacterException($"The bundle installer name ({i_Name}) must be a plain file name");
            }

            ValidateFilename(i_Name);
        }

        /// <summary>
        /// A start info for a validated program and arguments (no chaining/redirection characters, no
        /// line breaks). It uses the shell, so documents open too, and the verb "runas" when
        /// i_RunAsAdmin. Quotes around the file name and working directory are removed.
        /// </summary>
        public static ProcessStartInfo CreateSafeProcessStartInfo(string i_FileName, string i_Arguments, bool i_RunAsAdmin, string i_WorkingDirectory)
        {
            ValidateFilename(i_FileName);
            var arguments = i_Arguments ?? string.Empty;
            if (arguments.Any(i_C => i_C == '\r' || i_C == '\n' || i_C == '\0' || ArgumentCharacters.Contains(i_C)))
            {
                throw new IllegalCharacterException($"The arguments ({i_Arguments}) contain illegal characters");
            }

            return new ProcessStartInfo
            {
                FileName = Unquote(i_FileName),
                Arguments = arguments.Trim(),
                WorkingDirectory = (i_WorkingDirectory ?? string.Empty).Trim().Trim('"'),
                UseShellExecute = true,
                Verb = i_RunAsAdmin ? "runas" : string.Empty
            };
        }

        private static string Unquote(string i_FileName)
        {
            var fileName = i_FileName?.Trim();
            return fileName != null && fileName.Length >= 2 && fileName[0] == '"' && fileName[fileName.Length - 1] == '"'
                ? fileName.Substring(1, fileName.Length - 2)
                : fileName;
        }
    }
}
