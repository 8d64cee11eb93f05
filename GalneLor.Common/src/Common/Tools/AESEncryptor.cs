using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GalneLor.Common.Tools
{
    public static class AESEncryptor
    {
        private static byte[] Key = StringToByteArray("<AES_KEY_PLACEHOLDER>", 32);
        private static byte[] IV = StringToByteArray("DOW", 16);

        public static string Encrypt(string text)
        {
            using(var aes = CreateAes())
            {
                byte[] encrypted = Encoding.Unicode.GetBytes(text);

                using(var MemStream = new MemoryStream())
                {
                    using (var CryptStream = new CryptoStream(MemStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        CryptStream.Write(encrypted, 0, encrypted.Length);
                        CryptStream.Close();
                    }

                    return Convert.ToBase64String(MemStream.ToArray());
                }
            }
        }

        public static string Decrypt(string text)
        {
            byte[] decrypted = Convert.FromBase64String(text);

            using(var aes = CreateAes())
            {
                using(var MemStream = new MemoryStream())
                {
                    using(var CryptStream = new CryptoStream(MemStream, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        CryptStream.Write(decrypted, 0, decrypted.Length);
                        CryptStream.Close();
                    }

                    return Encoding.Unicode.GetString(MemStream.ToArray());
                }
            }
        }

        private static Aes CreateAes()
        {
            var aes = Aes.Create();
            aes.Key = Key;
            aes.IV = IV;
            return aes;
        }

        private static byte[] StringToByteArray(string str, int minLength = 0)
        {
            var bytes = Encoding.ASCII.GetBytes(str).ToList();
            while(bytes.Count < minLength)
            {
                bytes.Add(12);
            }
            return bytes.ToArray();
        }
    }
}
