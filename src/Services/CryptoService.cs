/*
 * Encrypts text with AES in CBC mode with PKCS7 padding. The key is made by hashing a password
 * with SHA-256 and stored as the Base64 of the 32-byte hash. Encode draws a fresh IV on every call
 * and returns it with the ciphertext in an Encoded, and Decode needs that same IV and key to
 * recover the text.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using synchronizer.Domain.scan;

namespace synchronizer.Services
{
    public class CryptoService : ICryptoService
    {
        public string GenerateKey(string password)
        {
            using (var sha = SHA256.Create())
            {
                // The same password always yields the same 32-byte key, the size AES-256 takes.
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? "")));
            }
        }

        public Encoded Encode(string key, string plaintext)
        {
            using (var aes = CreateAes(key))
            {
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    var bytes = Encoding.UTF8.GetBytes(plaintext);
                    var ciphertext = encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
                    return new Encoded { Ciphertext = Convert.ToBase64String(ciphertext), Iv = Convert.ToBase64String(aes.IV) };
                }
            }
        }

        public string Decode(string key, Encoded encoded)
        {
            using (var aes = CreateAes(key))
            {
                aes.IV = Convert.FromBase64String(encoded.Iv);
                using (var decryptor = aes.CreateDecryptor())
                {
                    var bytes = Convert.FromBase64String(encoded.Ciphertext);
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length));
                }
            }
        }

        public void configured()
        {
        }

        private static Aes CreateAes(string key)
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            // The key must be the Base64 of 16, 24 or 32 bytes, or setting it throws;
            // GenerateKey's output is 32 bytes.
            aes.Key = Convert.FromBase64String(key);
            return aes;
        }
    }
}
