using System;
using System.Security.Cryptography;
using System.Text;

namespace SOLRIRO
{
    /// <summary>
    /// AES encryption of text to Base64 and back. The key is derived from the password and salt by
    /// PBKDF2 over the given iterations; the IV is the UTF-8 bytes of the iv text (16 bytes).
    /// </summary>
    class AesBase64Wrapper
    {
        byte[] key;
        byte[] iv;

        public void SetProps(string iv, string password, string salt, int iterations)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes(salt), iterations))
            {
                key = kdf.GetBytes(32);
            }
            this.iv = Encoding.UTF8.GetBytes(iv);
        }

        public string EncryptAndEncode(string text)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform enc = aes.CreateEncryptor(key, iv))
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(enc.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public string DecodeAndDecrypt(string base64)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform dec = aes.CreateDecryptor(key, iv))
            {
                byte[] cipher = Convert.FromBase64String(base64);
                return Encoding.UTF8.GetString(dec.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }
    }
}
