/*
 * Protects short strings with Windows DPAPI at machine scope plus fixed entropy, and carries the
 * result as Base64 text; empty or whitespace input gives an empty string in both directions.
 */
#region Using Directives

using System;
using System.Security.Cryptography;
using System.Text;

#endregion

namespace WindowsFirewallControl.Utils;

internal class EncryptionService
{
    private static readonly byte[] entropy = Encoding.ASCII.GetBytes("ENTROPY_PLACEHOLDER");
    private const string EcryptionKey = "KEY_PLACEHOLDER";

    internal static string Encrypt(string clearText)
    {
        if (string.IsNullOrWhiteSpace(clearText))
            return string.Empty;

        byte[] clearBytes = Encoding.UTF8.GetBytes(clearText);
        // LocalMachine scope ties the data to this computer rather than to a user, so any process
        // on the machine that passes the same entropy can decrypt it.
        byte[] encryptedBytes = ProtectedData.Protect(clearBytes, entropy, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(encryptedBytes);
    }

    internal static string Decrypt(string encryptedText)
    {
        if (string.IsNullOrWhiteSpace(encryptedText))
            return string.Empty;

        try
        {
            byte[] encryptedBytes = Convert.FromBase64String(encryptedText);
            byte[] clearBytes = ProtectedData.Unprotect(encryptedBytes, entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(clearBytes);
        }
        catch
        {
            // Bad Base64, data protected on another machine and a different entropy all end up
            // here. Because of that, an empty result can't be told apart from an empty input.
            return string.Empty;
        }
    }
}
