/*
 * Turns a password into a fresh AES key for each message and reverses the process: Encrypt draws a
 * new salt and IV, so the same text encrypts differently each time, and Decrypt reads both back
 * from the front of the data to derive the same key again.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Bridetia.Ralvovik.Listener.Controller.Config
{
    /// <summary>
    /// AES with a key derived from the password by PBKDF2; salt, IV and cipher text are stored
    /// together as Base64.
    /// </summary>
    public static class Security
    {
        private const int SaltSize = 16;
        private const int IvSize = 16;
        private const int KeySize = 32;
        /// <summary>
        /// Each call runs 100000 HMAC-SHA256 rounds before any AES work; KeySize 32 bytes gives
        /// AES-256.
        /// </summary>
        private const int Iterations = 100000;

        public static string Encrypt(string text, string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);

            using (Aes aes = CreateAes(password, salt))
            {
                aes.GenerateIV();
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);

                // Layout: bytes 0 to 15 are the salt, 16 to 31 the IV, the rest the cipher text.
                return Convert.ToBase64String(salt.Concat(aes.IV).Concat(cipher).ToArray());
            }
        }

        public static string Decrypt(string text, string password)
        {
            byte[] data = Convert.FromBase64String(text);

            using (Aes aes = CreateAes(password, data[..SaltSize]))
            {
                // EncryptCbc and DecryptCbc use PKCS7 padding by default; a wrong password or
                // damaged data usually fails the padding check here and throws
                // CryptographicException.
                byte[] plain = aes.DecryptCbc(data[(SaltSize + IvSize)..], data[SaltSize..(SaltSize + IvSize)]);

                return Encoding.UTF8.GetString(plain);
            }
        }

        private static Aes CreateAes(string password, byte[] salt)
        {
            Aes aes = Aes.Create();
            aes.Key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);

            return aes;
        }
    }
}
