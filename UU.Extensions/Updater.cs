using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using JalneLia.Models;

namespace UU.Extensions
{
    /// <summary>
    /// What a product's installer uses to reach the updater: the updater's store of access keys
    /// (the one AccessKeyLocker reads) and the running updater program.
    /// </summary>
    public static class Updater
    {
        /// <summary>
        /// The process name of the updater program.
        /// </summary>
        private const string UPDATER_PROCESS_NAME = "Updater.WPF";

        private static readonly List<string> _stoppedPrograms = new List<string>();

        public static bool ContainsKey(string i_AccessKey)
        {
            return AccessKeyLocker.AccessKey.CanAccess(Encryption.Encrypt(i_AccessKey));
        }

        public static void AddKey(string i_AccessKey)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AccessKeyLocker.KeyStoreFile));
            System.IO.File.AppendAllLines(AccessKeyLocker.KeyStoreFile, new[] { Encryption.Encrypt(i_AccessKey) });
        }

        /// <summary>
        /// Ends every running updater program, keeping where each was started from so Start can
        /// start it again.
        /// </summary>
        public static void Stop()
        {
            foreach (var process in Process.GetProcessesByName(UPDATER_PROCESS_NAME))
            {
                using (process)
                {
                    var program = process.MainModule?.FileName;
                    if (program != null && !_stoppedPrograms.Contains(program))
                    {
                        _stoppedPrograms.Add(program);
                    }

                    process.Kill();
                    process.WaitForExit();
                }
            }
        }

        /// <summary>
        /// Starts the updater programs that Stop ended, with the given arguments.
        /// </summary>
        public static void Start(string i_Arguments)
        {
            foreach (var program in _stoppedPrograms)
            {
                Process.Start(new ProcessStartInfo(program, i_Arguments ?? string.Empty) { UseShellExecute = false })?.Dispose();
            }

            _stoppedPrograms.Clear();
        }
    }
}
