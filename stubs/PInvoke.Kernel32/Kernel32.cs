// Stand-in for the PInvoke.Kernel32 package, which the registry here does not serve. It holds
// only the Kernel32 types and functions AppLaunchHelper.cs uses, as real P/Invoke declarations,
// and is compiled into the core.
using System;
using System.Runtime.InteropServices;

namespace PInvoke
{
    public static class Kernel32
    {
        [Flags]
        public enum CreateProcessFlags : uint
        {
            /// <summary>
            /// This stub defines only CREATE_NEW_CONSOLE, while the package's CreateProcessFlags
            /// also lists the other Windows process creation flags.
            /// </summary>
            CREATE_NEW_CONSOLE = 0x00000010,
        }

        [Flags]
        public enum StartupInfoFlags : uint
        {
            /// <summary>
            /// This stub defines only STARTF_USESHOWWINDOW, while the package's StartupInfoFlags
            /// also carries the other STARTF flags.
            /// </summary>
            STARTF_USESHOWWINDOW = 0x00000001,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }

        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct STARTUPINFO
        {
            public int cb;
            public char* lpReserved;
            public char* lpDesktop;
            public char* lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public StartupInfoFlags dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// The attributes are taken by value and handed to Windows by reference.
        /// </summary>
        public static bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, SECURITY_ATTRIBUTES lpProcessAttributes, SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandles, CreateProcessFlags dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation)
        {
            return CreateProcessAsUserW(hToken, lpApplicationName, lpCommandLine, ref lpProcessAttributes, ref lpThreadAttributes, bInheritHandles, dwCreationFlags, lpEnvironment, lpCurrentDirectory, ref lpStartupInfo, out lpProcessInformation);
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool TerminateProcess(IntPtr hProcess, int uExitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUserW(IntPtr hToken, string lpApplicationName, string lpCommandLine, ref SECURITY_ATTRIBUTES lpProcessAttributes, ref SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandles, CreateProcessFlags dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);
    }
}
