/*
 * Converts a plain password into a read-only SecureString and hashes a SecureString's contents. To
 * hash, the secure contents are copied into unmanaged memory, then into a char array and into
 * UTF-8 bytes, and every copy is cleared in finally, even when hashing throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace WindowsFirewallControl.Services
{
    /// <summary>
    /// Turns the lock password into the hash the service stores and compares: SHA-256 of its UTF-8
    /// bytes as lowercase hex. The plain copies made for hashing are cleared right after.
    /// </summary>
    internal static class SecureStringService
    {
        internal static SecureString StringToSecureString(string value)
        {
            var secureString = new SecureString();

            foreach (var c in value)
            {
                secureString.AppendChar(c);
            }

            // Read-only from here on, so any further append or clear throws.
            secureString.MakeReadOnly();
            return secureString;
        }

        internal static string HashSecureString(SecureString value)
        {
            // Sized from the SecureString's length, which is the number of UTF-16 chars copied out
            // of the unmanaged buffer.
            var chars = new char[value.Length];
            byte[] bytes = null;
            var pointer = IntPtr.Zero;

            try
            {
                pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
                Marshal.Copy(pointer, chars, 0, chars.Length);
                bytes = Encoding.UTF8.GetBytes(chars);

                using (var sha256 = SHA256.Create())
                {
                    var hash = sha256.ComputeHash(bytes);
                    var text = new StringBuilder(hash.Length * 2);

                    foreach (var b in hash)
                    {
                        // Two lowercase digits per byte, so 32 bytes give 64 characters.
                        text.Append(b.ToString("x2"));
                    }

                    return text.ToString();
                }
            }
            finally
            {
                if (pointer != IntPtr.Zero)
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(pointer);
                }

                Array.Clear(chars, 0, chars.Length);

                if (bytes != null)
                {
                    Array.Clear(bytes, 0, bytes.Length);
                }
            }
        }
    }
}
