/*
 * Encrypts UTF-8 text with AES and turns the bytes back into text. Decrypt must get the same key
 * and IV that Encrypt used. Decrypt reports any failure as an empty string instead of throwing,
 * while Encrypt lets exceptions through.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TelvoMex
{
    // AES (CBC, PKCS7) of UTF-8 text
    public static class Encrypter
    {
        public static byte[] Encrypt(string plainText, byte[] key, byte[] iv)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] plain = Encoding.UTF8.GetBytes(plainText);
                    // PKCS7 padding rounds the output up to whole 16-byte blocks: 5 text bytes
                    // give 16 cipher bytes, and 16 text bytes give 32.
                    return encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }
            }
        }

        // "" when the bytes do not decrypt to text with this key
        public static string Decrypt(byte[] cipher, byte[] key, byte[] iv)
        {
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        byte[] plain = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
                        // The strict decoder throws on invalid UTF-8. So a wrong key whose padding
                        // happens to check out still ends in the catch, not in garbled text.
                        return new UTF8Encoding(false, true).GetString(plain);
                    }
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
