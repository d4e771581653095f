/*
 * Encrypts and decrypts strings with AES in CBC mode and carries the ciphertext as Base64 text.
 * Callers turn key and IV strings into bytes with GetBytesFromString, then pass those bytes to
 * EncryptString or DecryptString. Both methods use only the first 32 key bytes, so the cipher
 * always runs as AES-256. DecryptString returns the literal "FALHA" for any failure inside its try
 * block instead of throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IframeMidetec.Models
{
    public static class AES256
    {
        /// <summary>
        /// Converter um texto normal em uma sequencia de byte
        /// </summary>
        public static byte[] GetBytesFromString(String original)
        {
            // ASCII encoding turns each character outside the 7-bit range into '?', so such
            // characters in a key all yield the same byte.
            return System.Text.Encoding.ASCII.GetBytes(original);
        }

        /// <summary>
        /// Criptografar uma string
        /// </summary>
        public static string EncryptString(string plainText, byte[] key, byte[] iv)
        {
            Aes aesAlg = Aes.Create();
            aesAlg.Mode = CipherMode.CBC;

            byte[] keyaux = new byte[32];
            // A key shorter than 32 bytes makes Array.Copy throw ArgumentException, and any bytes
            // past the 32nd are ignored.
            Array.Copy(key, 0, keyaux, 0, 32);

            aesAlg.Key = keyaux;
            // The IV must be 16 bytes, the AES block size, or this setter throws.
            aesAlg.IV = iv;

            MemoryStream mstream = new MemoryStream();

            ICryptoTransform encryptor = aesAlg.CreateEncryptor();
            CryptoStream cryptoStream = new CryptoStream(mstream, encryptor, CryptoStreamMode.Write);
            byte[] data = System.Text.Encoding.UTF8.GetBytes(plainText);
            cryptoStream.Write(data, 0, data.Length);
            // Writes the final padded block; without it the last partial block would never reach
            // mstream.
            cryptoStream.FlushFinalBlock();

            byte[] cipherTextBytes = mstream.ToArray();
            mstream.Close();
            cryptoStream.Close();

            return Convert.ToBase64String(cipherTextBytes, 0, cipherTextBytes.Length);
        }

        /// <summary>
        /// Descriptografar uma string
        /// </summary>
        public static string DecryptString(string cipherText, byte[] key, byte[] iv)
        {
            Aes aesAlg = Aes.Create();
            aesAlg.Mode = CipherMode.CBC;

            byte[] keyaux = new byte[32];
            // Key and IV setup sits outside the try, so a short key or a wrong-size IV throws to
            // the caller instead of producing "FALHA".
            Array.Copy(key, 0, keyaux, 0, 32);
            aesAlg.Key = keyaux;
            aesAlg.IV = iv;

            MemoryStream mStream = new MemoryStream();

            ICryptoTransform decryptor = aesAlg.CreateDecryptor();
            CryptoStream cryptoStream = new CryptoStream(mStream, decryptor, CryptoStreamMode.Write);
            string result = string.Empty;
            try
            {
                byte[] cypherBytes = Convert.FromBase64String(cipherText);
                cryptoStream.Write(cypherBytes, 0, cypherBytes.Length);
                cryptoStream.FlushFinalBlock();
                byte[] plainBytes = mStream.ToArray();
                result = System.Text.Encoding.UTF8.GetString(plainBytes, 0, plainBytes.Length);
            }
            catch (Exception)
            {
                // Reached on invalid Base64 or on padding that does not check out, as happens with
                // a wrong key or IV.
                result = "FALHA";
            }
            return result;
        }
    }

}
