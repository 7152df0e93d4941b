// Stand-in for Windows DPAPI (ProtectedData, CurrentUser scope) on builds for other systems.
// Data is encrypted with AES-GCM under a random key kept in a file in the user's application-data
// folder, made on first use, so data protected by another user fails to decrypt, as on Windows.
using System.IO;

namespace System.Security.Cryptography
{
    internal enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    internal static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        private static readonly string _keyFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalleRia", "protected_data.key");

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
            byte[] tag = new byte[TagSize];
            byte[] cipher = new byte[userData.Length];
            using (var aes = new AesGcm(GetKey(), TagSize))
            {
                aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
            }
            return [.. nonce, .. tag, .. cipher];
        }

        /// <summary>
        /// Throws CryptographicException when the data was protected under another key or changed.
        /// </summary>
        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
            {
                throw new CryptographicException("The data is too short to have been protected.");
            }

            byte[] plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using (var aes = new AesGcm(GetKey(), TagSize))
            {
                aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                    encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
            }
            return plain;
        }

        private static byte[] GetKey()
        {
            if (!File.Exists(_keyFilePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_keyFilePath)!);
                File.WriteAllBytes(_keyFilePath, RandomNumberGenerator.GetBytes(32));
            }
            return File.ReadAllBytes(_keyFilePath);
        }
    }
}
