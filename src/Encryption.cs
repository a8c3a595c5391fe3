using System.Security.Cryptography;
using System.Text;

namespace ObriZa
{
    /// <summary>
    /// Encrypts the remembered password (config key lastPassword) with AES, under a key bound to this user on
    /// this machine; the random IV is stored in front of the ciphertext, all as base64.
    /// </summary>
    public static class Encryption
    {
        private static byte[] Key => SHA256.HashData(Encoding.UTF8.GetBytes($"ObriZa|{Environment.MachineName}|{Environment.UserName}"));

        public static string Encrypt(string plainText)
        {
            using var aes = Aes.Create();
            aes.Key = Key;
            aes.GenerateIV();
            byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        public static string Decrypt(string cipherText)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using var aes = Aes.Create();
            aes.Key = Key;
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
    }
}
