// Replacement for the outside CoreCom.HyperVUtil library's Crypto, which no registry serves: AES
// with a key and IV derived from the pass phrase, so the same text and phrase always give the same
// cipher text, and the manager and the agent derive the same secrets.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CoreCom.HyperVUtil
{
    public static class Crypto
    {
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("CoreCom.HyperVUtil.Crypto");

        public static string Encrypt(string text, string passPhrase)
        {
            using (var aes = CreateAes(passPhrase))
            using (var encryptor = aes.CreateEncryptor())
            {
                var plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        /// <summary>
        /// An empty string when the text does not decrypt with that phrase.
        /// </summary>
        public static string Decrypt(string cipherText, string passPhrase)
        {
            try
            {
                using (var aes = CreateAes(passPhrase))
                using (var decryptor = aes.CreateDecryptor())
                {
                    var cipher = Convert.FromBase64String(cipherText);
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException)
            {
                return string.Empty;
            }
        }

        private static Aes CreateAes(string passPhrase)
        {
            using (var derive = new Rfc2898DeriveBytes(passPhrase, Salt, 1000))
            {
                var aes = Aes.Create();
                aes.Key = derive.GetBytes(32);
                aes.IV = derive.GetBytes(16);
                return aes;
            }
        }
    }
}
