using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WindowsFirewallControl.Services
{
    /// <summary>
    /// Finds the process that started a given process, from the parent id Windows keeps in the
    /// process's basic information.
    /// </summary>
    internal static class ProcessService
    {
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const int ProcessBasicInformation = 0;

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_BASIC_INFORMATION
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass,
            ref PROCESS_BASIC_INFORMATION processInformation, int processInformationLength, out int returnLength);

        /// <summary>
        /// Null when the process or its parent is gone, cannot be queried, or the parent id was
        /// reused by a process started after the child. The caller disposes the result.
        /// </summary>
        internal static Process GetParentProcess(int processId)
        {
            var handle = IntPtr.Zero;

            try
            {
                handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);

                if (handle == IntPtr.Zero)
                {
                    return null;
                }

                var info = new PROCESS_BASIC_INFORMATION();

                if (NtQueryInformationProcess(handle, ProcessBasicInformation, ref info, Marshal.SizeOf(info), out _) != 0)
                {
                    return null;
                }

                var parent = Process.GetProcessById(info.InheritedFromUniqueProcessId.ToInt32());

                if (IsStartedAfter(parent, processId))
                {
                    parent.Dispose();
                    return null;
                }

                return parent;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (handle != IntPtr.Zero)
                {
                    CloseHandle(handle);
                }
            }
        }

        /// <summary>
        /// A start time that can't be read (a protected parent) counts as not later.
        /// </summary>
        private static bool IsStartedAfter(Process parent, int childId)
        {
            try
            {
                using (var child = Process.GetProcessById(childId))
                {
                    return parent.StartTime > child.StartTime;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
