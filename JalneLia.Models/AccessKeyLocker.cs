using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalneLia.Models
{
    /// <summary>
    /// The access keys of this user: one Encryption.Encrypt(key) per line of KeyStoreFile (installers
    /// add lines there). A node opens when it needs no key or one of its keys is held.
    /// </summary>
    public class AccessKeyLocker
    {
        private readonly HashSet<string> _encryptedKeys;

        public AccessKeyLocker(IEnumerable<string> i_EncryptedKeys)
        {
            _encryptedKeys = new HashSet<string>(i_EncryptedKeys.Where(i_X => i_X.IsNotNullOrEmpty()).Select(i_X => i_X.Trim()));
        }

        public static string KeyStoreFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalneLia", "Updater", "AccessKeys.txt"); }
        }

        /// <summary>
        /// Read from the key store on every access, so keys added meanwhile count.
        /// </summary>
        public static AccessKeyLocker AccessKey
        {
            get { return new AccessKeyLocker(File.Exists(KeyStoreFile) ? File.ReadAllLines(KeyStoreFile) : Array.Empty<string>()); }
        }

        public bool CanAccess(Node i_Node)
        {
            return IsOpen(i_Node) || i_Node.AccessKeys.Any(_encryptedKeys.Contains);
        }

        public bool CanAccess(string i_EncryptedKey)
        {
            return i_EncryptedKey.IsNotNullOrEmpty() && _encryptedKeys.Contains(i_EncryptedKey);
        }

        /// <summary>
        /// Whether the node opens with this one (plain) access key alone.
        /// </summary>
        public bool CanAccessSingleKey(Node i_Node, string i_AccessKey)
        {
            return IsOpen(i_Node) || (i_AccessKey.IsNotNullOrEmpty() && i_Node.AccessKeys.Contains(Encryption.Encrypt(i_AccessKey)));
        }

        private static bool IsOpen(Node i_Node)
        {
            return i_Node.AccessKeys == null || !i_Node.AccessKeys.Any(i_X => i_X.IsNotNullOrEmpty());
        }
    }
}
