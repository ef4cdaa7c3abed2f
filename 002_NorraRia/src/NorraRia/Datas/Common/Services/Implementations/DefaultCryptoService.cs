using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Interfaces;

namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// AES with the 16-byte key that startup derives from the certificate (base64). A cipher text
    /// is base64 of the random IV followed by the encrypted UTF-8 bytes. An empty text stays empty.
    /// </summary>
    public class DefaultCryptoService : ICryptoService
    {
        private readonly ILogger<DefaultCryptoService> _logger;
        private readonly byte[]? _key;

        public DefaultCryptoService(ILogger<DefaultCryptoService> logger, string? base64Key = null)
        {
            _logger = logger;
            _key = string.IsNullOrEmpty(base64Key) ? null : Convert.FromBase64String(base64Key);
        }

        public string EncryptString(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return plainText;
            using Aes aes = CreateAes(GetKey());
            byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
            byte[] result = new byte[aes.IV.Length + cipher.Length];
            aes.IV.CopyTo(result, 0);
            cipher.CopyTo(result, aes.IV.Length);
            return Convert.ToBase64String(result);
        }

        public string DecryptString(string cipherText)
        {
            return Decrypt(cipherText, false);
        }

        /// <summary>
        /// With useHashing the key used is the SHA-256 of the configured key, cut to 16 bytes.
        /// </summary>
        public string Decrypt(string cipherText, bool useHashing)
        {
            if (string.IsNullOrEmpty(cipherText))
                return cipherText;
            byte[] key = GetKey();
            if (useHashing)
                key = SHA256.HashData(key)[..16];
            byte[] data = Convert.FromBase64String(cipherText);
            using Aes aes = CreateAes(key);
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }

        private byte[] GetKey()
        {
            if (_key == null)
            {
                _logger?.LogError("DefaultCryptoService: no encryption key was given");
                throw new InvalidOperationException("No encryption key was given to the crypto service");
            }
            return _key;
        }

        private static Aes CreateAes(byte[] key)
        {
            Aes aes = Aes.Create();
            aes.Key = key;
            return aes;
        }
    }
}
