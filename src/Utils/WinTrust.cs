#region Using Directives

using System;
using System.Runtime.InteropServices;

#endregion

namespace WindowsFirewallControl.Utils;

/// <summary>
/// How an UnmanagedPointer's block was allocated, so it is freed the same way.
/// </summary>
internal enum AllocMethod
{
    HGlobal,
    CoTaskMem
}

/// <summary>
/// Marshalled as the Win32 WINTRUST_DATA for WinVerifyTrust: verify one file, show no UI, check no
/// revocation. Only pointer and number fields, so it can be copied over uninitialized memory.
/// Dispose frees the unmanaged copy of the file info that PFile points to.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct WINTRUST_DATA : IDisposable
{
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_IGNORE = 0;
    private const uint WTD_SAFER_FLAG = 0x100;
    private const uint WTD_UICONTEXT_EXECUTE = 0;

    public uint CbStruct;
    public nint PPolicyCallbackData;
    public nint PSIPClientData;
    public uint DwUIChoice;
    public uint FdwRevocationChecks;
    public uint DwUnionChoice;
    public nint PFile;
    public uint DwStateAction;
    public nint HWVTStateData;
    public nint PwszURLReference;
    public uint DwProvFlags;
    public uint DwUIContext;
    public nint PSignatureSettings;

    public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
    {
        CbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
        PPolicyCallbackData = IntPtr.Zero;
        PSIPClientData = IntPtr.Zero;
        DwUIChoice = WTD_UI_NONE;
        FdwRevocationChecks = WTD_REVOKE_NONE;
        DwUnionChoice = WTD_CHOICE_FILE;
        DwStateAction = WTD_STATEACTION_IGNORE;
        HWVTStateData = IntPtr.Zero;
        PwszURLReference = IntPtr.Zero;
        DwProvFlags = WTD_SAFER_FLAG;
        DwUIContext = WTD_UICONTEXT_EXECUTE;
        PSignatureSettings = IntPtr.Zero;

        PFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
        Marshal.StructureToPtr(fileInfo, PFile, false);
    }

    public void Dispose()
    {
        if (PFile != IntPtr.Zero)
        {
            Marshal.DestroyStructure(PFile, typeof(WINTRUST_FILE_INFO));
            Marshal.FreeHGlobal(PFile);
            PFile = IntPtr.Zero;
        }
    }
}
