/*
 * Encrypts and decrypts byte arrays with AES-256 in CBC mode and PKCS7 padding. The key is derived
 * with PBKDF2 from the secret, the Base64 salt and the iteration count, and the Base64-decoded IV
 * is used directly. Both directions build a fresh Aes through CreateAes, so the same four settings
 * must be passed to decrypt what was encrypted.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace SimpleGameFramework
{
    internal static class SaveEncryptionUtility
    {
        public static byte[] Encrypt(byte[] plainBytes, string secretBase64, string saltBase64, string ivBase64, int iterations)
        {
            using (var aes = CreateAes(secretBase64, saltBase64, ivBase64, iterations))
            using (var encryptedStream = new MemoryStream())
            using (var encryptor = aes.CreateEncryptor())
            using (var cryptoStream = new CryptoStream(encryptedStream, encryptor, CryptoStreamMode.Write))
            {
                cryptoStream.Write(plainBytes, 0, plainBytes.Length);
                // Writes the final padded block; without it the last block is missing from the
                // output. Output is the input length rounded up to a multiple of 16: 20 bytes
                // become 32, and 32 become 48.
                cryptoStream.FlushFinalBlock();
                return encryptedStream.ToArray();
            }
        }

        public static byte[] Decrypt(byte[] encryptedBytes, string secretBase64, string saltBase64, string ivBase64, int iterations)
        {
            using (var aes = CreateAes(secretBase64, saltBase64, ivBase64, iterations))
            using (var encryptedStream = new MemoryStream(encryptedBytes))
            using (var decryptor = aes.CreateDecryptor())
            using (var cryptoStream = new CryptoStream(encryptedStream, decryptor, CryptoStreamMode.Read))
            using (var plainStream = new MemoryStream())
            {
                // Reading to the end strips the padding; a wrong key or altered bytes usually make
                // this throw.
                cryptoStream.CopyTo(plainStream);
                return plainStream.ToArray();
            }
        }

        private static Aes CreateAes(string secretBase64, string saltBase64, string ivBase64, int iterations)
        {
            byte[] salt = Convert.FromBase64String(saltBase64);
            byte[] iv = Convert.FromBase64String(ivBase64);

            using (var keyDerivation = new Rfc2898DeriveBytes(secretBase64, salt, iterations))
            {
                var aes = Aes.Create();
                aes.KeySize = 256;
                aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                // 32 bytes match the 256-bit key size set above; the IV must decode to 16 bytes to
                // fit the 128-bit block.
                aes.Key = keyDerivation.GetBytes(32);
                aes.IV = iv;
                return aes;
            }
        }
    }
}
