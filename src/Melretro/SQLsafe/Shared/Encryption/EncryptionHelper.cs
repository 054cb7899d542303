/*
 * Encrypts UTF-8 text with AES under a key fixed for the program, taken as the SHA-256 digest of a
 * constant string. QuickEncrypt uses the random IV that Aes.Create supplies, puts it before the
 * cipher text and returns Base64 of both. QuickDecrypt reads the first block-size bytes back as
 * the IV. Null or empty text is returned unchanged by QuickDecrypt. QuickEncrypt returns it
 * unchanged only when allowEmpty is set, and throws otherwise.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Melretro.SQLsafe.Shared.Encryption {
    /// <summary>
    /// AES under a key of the program, for secrets kept in memory and in metadata files. The text
    /// is Base64 of a random IV followed by the cipher text.
    /// </summary>
    public static class EncryptionHelper {
        /// <summary>
        /// SHA-256 gives 32 bytes, so the key size is AES-256.
        /// </summary>
        private static readonly byte[] Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("Melretro.SQLsafe.Shared.Encryption.QuickKey"));

        public static string QuickEncrypt(string text, bool allowEmpty) {
            if (string.IsNullOrEmpty(text)) {
                if (allowEmpty) {
                    return text;
                }
                throw new ArgumentException("The text to encrypt must not be empty.", "text");
            }
            using (Aes aes = Aes.Create()) {
                aes.Key = Key;
                byte[] plain = Encoding.UTF8.GetBytes(text);
                // The default mode is CBC with PKCS7 padding, which pads to the next whole 16-byte
                // block. For example, 5 bytes of text become 16 bytes, so the result is 32 bytes,
                // or 44 Base64 characters.
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        public static string QuickDecrypt(string text) {
            if (string.IsNullOrEmpty(text)) {
                return text;
            }
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = Aes.Create()) {
                aes.Key = Key;
                // BlockSize is 128 bits, so the IV is 16 bytes, the same length QuickEncrypt wrote
                // first.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                byte[] plain = aes.CreateDecryptor().TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
