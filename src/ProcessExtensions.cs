using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Lossless_Audio_Checker {
    /// <summary>
    /// Freezes and thaws all threads of a child process, for Pause and Resume (Windows only).
    /// </summary>
    public static class ProcessExtensions {
        [DllImport("ntdll.dll")]
        static extern int NtSuspendProcess(IntPtr processHandle);

        [DllImport("ntdll.dll")]
        static extern int NtResumeProcess(IntPtr processHandle);

        public static void SuspendProcess(this Process process) {
            NtSuspendProcess(process.Handle);
        }

        public static void ResumeProcess(this Process process) {
            NtResumeProcess(process.Handle);
        }
    }
}
