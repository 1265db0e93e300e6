/*
 * Encrypts and decrypts a string with AES under a 32-byte key derived from the passphrase by
 * PBKDF2, using a fixed salt and 10000 iterations. The stored form is Base64 of the 16-byte IV
 * followed by the ciphertext, and DecryptString splits that layout apart again.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace OSUtilityLibraries
{
    /// <summary>
    /// Ver-/Entschlüsselung einer Zeile der Lizenzdatei: AES-256 mit aus der Passphrase abgeleitetem Schlüssel,
    /// IV vorangestellt, Base64
    /// </summary>
    public static class Encrypt
    {
        private static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            aes.Key = new Rfc2898DeriveBytes(key, Encoding.UTF8.GetBytes("OptiServer.lic"), 10000).GetBytes(32);
            return aes;
        }

        public static string EncryptString(string text, string key)
        {
            using (Aes aes = CreateAes(key))
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                // Aes.Create supplies a random IV, so the same text encrypts differently each
                // time. Prepending its 16 bytes is what lets DecryptString recover it.
                return Convert.ToBase64String(aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)).ToArray());
            }
        }

        public static string DecryptString(string text, string key)
        {
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = CreateAes(key))
            {
                // Input shorter than 16 bytes, or a wrong passphrase, usually makes
                // TransformFinalBlock throw.
                aes.IV = data.Take(16).ToArray();
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16));
            }
        }
    }
}
