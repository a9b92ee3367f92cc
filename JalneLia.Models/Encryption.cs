using System;
using System.Security.Cryptography;
using System.Text;

namespace JalneLia.Models
{
    /// <summary>
    /// Deterministic symmetric encoding (AES, fixed key and IV, base64) for the stored access keys
    /// and the proxy password: the same text always gives the same cipher text, so encrypted keys
    /// can be compared. Null or empty text is returned unchanged.
    /// </summary>
    public static class Encryption
    {
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("JalneLia.Models.Encryption.Key"));
        private static readonly byte[] IV = MD5.HashData(Encoding.UTF8.GetBytes("JalneLia.Models.Encryption.IV"));

        public static string Encrypt(string i_Text)
        {
            if (i_Text.IsNullOrEmpty()) return i_Text;
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(i_Text), IV));
            }
        }

        public static string Decrypt(string i_CipherText)
        {
            if (i_CipherText.IsNullOrEmpty()) return i_CipherText;
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(i_CipherText), IV));
            }
        }
    }
}
