/*
 * Decides whether an executable carries an Authenticode signature and whether Windows trusts it,
 * and turns the answer into a translated display text with the signer's name. CheckIfSigned first
 * reads the signer certificate's subject into the shared static Issuer, then calls WinVerifyTrust
 * with the generic verify action. WINTRUST_FILE_INFO and UnmanagedPointer hold the unmanaged
 * memory that call needs and free it on dispose. A status of zero means trusted.
 */
#region Using Directives

using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using WindowsFirewallControl.Services;

#endregion

namespace WindowsFirewallControl.Utils;

/// <summary>
/// Mirrors the Win32 WINTRUST_FILE_INFO layout field for field, so the order and types of the
/// fields must not change. PgKnownSubject is an HGlobal copy of the subject GUID that this struct
/// owns, or zero when the subject is Guid.Empty, as it is in WinVerifyTrust below.
/// </summary>
internal struct WINTRUST_FILE_INFO : IDisposable
{
    public uint CbStruct;
    [MarshalAs(UnmanagedType.LPTStr)] public string PcwszFilePath;
    public nint HFile;
    public nint PgKnownSubject;

    public WINTRUST_FILE_INFO(string fileName, Guid subject)
    {
        // Win32 reads this size field to recognise which struct layout it was given.
        CbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
        PcwszFilePath = fileName;

        if (subject != Guid.Empty)
        {
            PgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(subject));
            Marshal.StructureToPtr(subject, PgKnownSubject, true);
        }
        else
        {
            PgKnownSubject = IntPtr.Zero;
        }

        HFile = IntPtr.Zero;
    }

    /// <summary>
    /// Frees the GUID copy made by the constructor; when the subject was empty there is nothing to
    /// free.
    /// </summary>
    public void Dispose()
    {
        if (PgKnownSubject != IntPtr.Zero)
        {
            Marshal.DestroyStructure(PgKnownSubject, typeof(Guid));
            Marshal.FreeHGlobal(PgKnownSubject);
        }
    }
}

internal static class AuthenticodeTools
{
    [DllImport("Wintrust.dll", PreserveSig = true, SetLastError = false)]
    private static extern uint WinVerifyTrust(
        nint hWnd,
        nint pgActionId,
        nint pWinTrustData);

    /// <summary>
    /// Marshals the action GUID and a WINTRUST_DATA built from the file info into HGlobal buffers
    /// and passes their addresses. The using blocks release the file info and both buffers after
    /// the call, in reverse order of creation. The raw status is returned, and 0 means the file is
    /// signed and trusted.
    /// </summary>
    private static uint WinVerifyTrust(string fileName)
    {
        Guid wintrust_action_generic_verify_v2 = new("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
        uint result;

        using (WINTRUST_FILE_INFO fileInfo = new(fileName, Guid.Empty))
        using (UnmanagedPointer guidPtr = new(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))),
            AllocMethod.HGlobal))
        using (UnmanagedPointer wvtDataPtr = new(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))),
            AllocMethod.HGlobal))
        {
            using WINTRUST_DATA wvtData = new(fileInfo);
            nint pGuid = guidPtr;
            nint pWVTData = wvtDataPtr;
            Marshal.StructureToPtr(wintrust_action_generic_verify_v2, pGuid, true);
            Marshal.StructureToPtr(wvtData, pWVTData, true);
            result = WinVerifyTrust(IntPtr.Zero, pGuid, pWVTData);
        }
        return result;
    }

    private static bool IsTrusted(string fileName)
    {
        return WinVerifyTrust(fileName) == 0u;
    }

    private static bool IsSigned(string filename)
    {
        try
        {
            // Stores the signer in the shared static Issuer for CheckIfSigned to read. Example:
            // "CN=Example Ltd, O=..." becomes "Example Ltd". A subject without a comma throws in
            // Substring and is treated as unsigned.
            Issuer = X509Certificate.CreateFromSignedFile(filename).Subject;
            int index = Issuer.IndexOf(",", StringComparison.Ordinal);
            Issuer = Issuer.Substring(3, index - 3).Trim();
        }
        catch { return false; }
        return true;
    }

    /// <summary>
    /// Holds the signer name from the most recent successful IsSigned call; CheckIfSigned reads it
    /// right after calling IsSigned.
    /// </summary>
    public static string Issuer = string.Empty;

    public static bool CheckIfSigned(string appPath, out string name)
    {
        // The pseudo path "System" names no file to check, so it gets the same text as an unsigned
        // file.
        if (string.Equals(appPath, "System", StringComparison.OrdinalIgnoreCase))
        {
            name = TranslationService.GetValue("002");
            return false;
        }

        // IsSigned must run first because it fills Issuer, which the names below use.
        if (IsSigned(appPath))
        {
            if (IsTrusted(appPath))
            {
                // Signed and trusted is the only case that returns true. The name is the text for
                // key "001" followed by the signer, e.g. "<text> (Example Ltd)".
                name = TranslationService.GetValue("001") + " (" + Issuer + ")";
                return true;
            }

            // A signed file that fails verification still shows its signer, but the method returns
            // false.
            name = TranslationService.GetValue("860") + " (" + Issuer + ")";
            return false;
        }

        name = TranslationService.GetValue("002");
        return false;
    }
}

/// <summary>
/// Owns one unmanaged block and frees it with the call that matches its AllocMethod; any other
/// AllocMethod value frees nothing. Dispose clears the pointer, so a second Dispose or a later
/// finalizer run does nothing more.
/// </summary>
internal sealed class UnmanagedPointer : IDisposable
{
    private nint m_Ptr;
    private readonly AllocMethod m_Method;

    internal UnmanagedPointer(nint ptr, AllocMethod method) { m_Method = method; m_Ptr = ptr; }
    /// <summary>
    /// Frees the block if Dispose was never called.
    /// </summary>
    ~UnmanagedPointer() { Dispose(false); }

    private void Dispose(bool disposing)
    {
        if (m_Ptr != IntPtr.Zero)
        {
            if (m_Method == AllocMethod.HGlobal) Marshal.FreeHGlobal(m_Ptr);
            else if (m_Method == AllocMethod.CoTaskMem) Marshal.FreeCoTaskMem(m_Ptr);
            m_Ptr = IntPtr.Zero;
        }
        if (disposing) GC.SuppressFinalize(this);
    }

    public void Dispose() => Dispose(true);
    /// <summary>
    /// Lets an instance be passed where a raw pointer is expected. The memory stays owned by this
    /// object, and after Dispose the conversion gives zero.
    /// </summary>
    public static implicit operator nint(UnmanagedPointer ptr) => ptr.m_Ptr;
}
