/*
 * Finds this process's parent by asking ntdll's NtQueryInformationProcess for the basic
 * information block (class 0) and reading the inherited-from id. GetParentProcess then turns that
 * id into a Process. Each failure gives null instead of throwing: a nonzero status, an exception
 * from the native call or the handle, or a parent that is no longer running.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Reads parent processes from Windows' process information.
    /// </summary>
    public static class ProcessUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (ProcessUtils));

        /// <summary>
        /// The field order and the pointer-sized fields must match the native layout, because the
        /// call fills the struct by position and size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessBasicInformation
        {
            internal IntPtr ExitStatus;
            internal IntPtr PebBaseAddress;
            internal IntPtr AffinityMask;
            internal IntPtr BasePriority;
            internal IntPtr UniqueProcessId;
            internal IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass,
            ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);

        /// <summary>
        /// The parent of this process; null when it cannot be read (as under Mono).
        /// </summary>
        public static Process GetParentProcess()
        {
            var parentId = GetParentProcessId(Process.GetCurrentProcess());

            try
            {
                // Process.GetProcessById throws ArgumentException when no process has that id, for
                // example after the parent has exited.
                return parentId == null ? null : Process.GetProcessById(parentId.Value);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// The id of the process's parent; null when it cannot be read.
        /// </summary>
        internal static int? GetParentProcessId(Process process)
        {
            try
            {
                var information = new ProcessBasicInformation();
                int returnLength;

                // Marshal.SizeOf gives the buffer length (six pointers: 24 bytes in a 32-bit
                // process, 48 in a 64-bit one). Any nonzero status means the block was not filled.
                if (NtQueryInformationProcess(process.Handle, 0, ref information, Marshal.SizeOf(information), out returnLength) != 0)
                {
                    return null;
                }

                return information.InheritedFromUniqueProcessId.ToInt32();
            }
            catch (Exception ex)
            {
                LOG.Debug("Parent process unavailable: " + ex.Message);
                return null;
            }
        }
    }
}
