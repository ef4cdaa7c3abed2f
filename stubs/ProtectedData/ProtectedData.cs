// Stand-in for Windows DPAPI's ProtectedData, which throws on Linux. Data is sealed with AES-GCM
// under a key kept in a file of this machine (LocalMachine) or of this user (CurrentUser), made on
// first use; the entropy is bound as associated data. Like DPAPI, a blob opens only where it was made.
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser = 0,
        LocalMachine = 1
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            // DPAPI throws ArgumentNullException for a null userData, but this stub has no such
            // check and fails with NullReferenceException on userData.Length; an empty userData
            // still gives a 28-byte blob.
            byte[] result = new byte[NonceSize + TagSize + userData.Length];
            Span<byte> nonce = result.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(GetKey(scope), TagSize);
            aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("The data is not a protected blob.");
            byte[] result = new byte[encryptedData.Length - NonceSize - TagSize];
            using var aes = new AesGcm(GetKey(scope), TagSize);
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                encryptedData.AsSpan(NonceSize, TagSize), result, optionalEntropy);
            return result;
        }

        private static byte[] GetKey(DataProtectionScope scope)
        {
            string dir = Path.Combine(Environment.GetFolderPath(scope == DataProtectionScope.LocalMachine
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "ProtectedData");
            string path = Path.Combine(dir, "key");
            lock (typeof(ProtectedData))
            {
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(dir);
                    using var file = new FileStream(path, new FileStreamOptions
                    {
                        Mode = FileMode.CreateNew,
                        Access = FileAccess.Write,
                        UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite
                    });
                    file.Write(RandomNumberGenerator.GetBytes(32));
                }
                return File.ReadAllBytes(path);
            }
        }
    }
}
