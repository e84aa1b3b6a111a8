using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace zenvaLix.Services
{
    // AES-256-CBC with PKCS7 padding; the key is the SHA-256 of the key string and the cipher text is
    // Base64 of the 16-byte IV followed by the encrypted bytes (what openssl enc -aes-256-cbc -K -iv writes after the IV)
    class AESEncDecryption
    {
        public string AesDecryptString(string cipherText, string key)
        {
            byte[] data = Convert.FromBase64String(cipherText);

            using (SHA256 sha = SHA256.Create())
            using (Aes aes = Aes.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                byte[] iv = new byte[16];
                Array.Copy(data, iv, 16);
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                using (MemoryStream ms = new MemoryStream(data, 16, data.Length - 16))
                using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (StreamReader reader = new StreamReader(cs, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
