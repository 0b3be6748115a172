using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    /// <summary>
    /// Protects the client's data files at rest. <see cref="EncryptString"/> output is
    /// Base64(IV | AES-256-CBC cipher text | HMAC-SHA256 of IV and cipher text), with keys derived
    /// from this machine's name, so files written here are read back here and
    /// <see cref="DecryptString"/> refuses anything it did not produce.
    /// </summary>
    public static class CryptoUtils
    {
        private const int IV_SIZE = 16;
        private const int MAC_SIZE = 32;

        private static readonly byte[] EncryptionKey = DeriveKey("encryption");
        private static readonly byte[] AuthenticationKey = DeriveKey("authentication");

        private static byte[] DeriveKey(string purpose)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(typeof(CryptoUtils).FullName + "|" + purpose + "|" + Environment.MachineName));
            }
        }

        /// <summary>
        /// Encrypts <paramref name="plain"/> (UTF-8) with a fresh IV.
        /// </summary>
        public static string EncryptString(string plain)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = EncryptionKey;
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var encryptor = aes.CreateEncryptor())
                    using (var crypto = new CryptoStream(output, encryptor, CryptoStreamMode.Write))
                    {
                        var bytes = Encoding.UTF8.GetBytes(plain);
                        crypto.Write(bytes, 0, bytes.Length);
                        crypto.FlushFinalBlock();
                        var body = output.ToArray();
                        using (var hmac = new HMACSHA256(AuthenticationKey))
                        {
                            var mac = hmac.ComputeHash(body);
                            var result = new byte[body.Length + mac.Length];
                            Buffer.BlockCopy(body, 0, result, 0, body.Length);
                            Buffer.BlockCopy(mac, 0, result, body.Length, mac.Length);
                            return Convert.ToBase64String(result);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inverse of <see cref="EncryptString"/>.
        /// </summary>
        /// <exception cref="FormatException">The input is not Base64.</exception>
        /// <exception cref="CryptographicException">The input was not produced by EncryptString on this machine.</exception>
        public static string DecryptString(string cipher)
        {
            var data = Convert.FromBase64String(cipher.Trim());
            if (data.Length < IV_SIZE + 16 + MAC_SIZE)
            {
                throw new CryptographicException("Encrypted content is too short");
            }

            var bodyLength = data.Length - MAC_SIZE;
            using (var hmac = new HMACSHA256(AuthenticationKey))
            {
                var mac = hmac.ComputeHash(data, 0, bodyLength);
                var difference = 0;
                for (int i = 0; i < MAC_SIZE; i++)
                {
                    difference |= mac[i] ^ data[bodyLength + i];
                }
                if (difference != 0)
                {
                    throw new CryptographicException("Encrypted content was not produced on this machine or was modified");
                }
            }

            using (var aes = Aes.Create())
            {
                aes.Key = EncryptionKey;
                var iv = new byte[IV_SIZE];
                Buffer.BlockCopy(data, 0, iv, 0, IV_SIZE);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    var plain = decryptor.TransformFinalBlock(data, IV_SIZE, bodyLength - IV_SIZE);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        /// <summary>
        /// Reads a configuration value that the settings store keeps masked: Base64 of the UTF-8
        /// text XOR-ed with the UTF-8 bytes of <paramref name="key"/>, repeated. Null stays null.
        /// </summary>
        public static string DecryptWithXor(string value, string key)
        {
            if (value == null)
            {
                return null;
            }

            var data = Convert.FromBase64String(value);
            var keyBytes = Encoding.UTF8.GetBytes(key);
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)(data[i] ^ keyBytes[i % keyBytes.Length]);
            }
            return Encoding.UTF8.GetString(data);
        }
    }
}
