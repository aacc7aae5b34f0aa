/*
 * Encrypts and decrypts strings and byte arrays with Windows DPAPI under the current user's scope,
 * so data protected by one Windows account can be unprotected only under that same account. The
 * string overloads wrap the byte overloads, using UTF-16 encoding and Base64 text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DriveExportLIB
{
    public static class DPAPIWrapper
    {
        /// <summary>
        /// Every Protect and Unprotect call passes this as extra entropy, and both sides must use
        /// the same value; changing it makes previously protected data fail to decrypt.
        /// </summary>
        private static readonly byte[] _protectDataExtraEntropy = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        public static string ProtectData(string data)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.Unicode.GetBytes(data), _protectDataExtraEntropy, DataProtectionScope.CurrentUser));
        }

        public static string UnprotectData(string encryptedData)
        {
            byte[] unprotectedData = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), _protectDataExtraEntropy, DataProtectionScope.CurrentUser);
            return Encoding.Unicode.GetString(unprotectedData);
        }

        public static byte[] ProtectData(byte[] dataBytes)
        {
            return ProtectedData.Protect(dataBytes, _protectDataExtraEntropy, DataProtectionScope.CurrentUser);
        }

        public static byte[] UnprotectData(byte[] encryptedDataBytes)
        {
            return ProtectedData.Unprotect(encryptedDataBytes, _protectDataExtraEntropy, DataProtectionScope.CurrentUser);
        }
    }
}
