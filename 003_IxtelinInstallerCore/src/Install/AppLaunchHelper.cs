/*
 * Starts a program, shortcut, address or command line for the logged-in desktop user from an
 * installer process. Each public method first checks whether it runs as SYSTEM and, if so, wraps
 * the launch in an OsLoginUserImpersonator that is disposed when the launch ends.
 * StartProcessOnOsLoginUserWithoutElevated expands the path and turns it into a .lnk or .url file
 * through GetShortcut, which writes into Config.LwiTempPath, then hands that file to explorer.exe.
 * StartProcessAsUserWithExplorer writes the command text into a temporary batch file and either
 * starts it with CreateProcessAsUser on the impersonated token or through a hidden cmd.exe,
 * deleting the file a few seconds later on a background task. The nested COM interfaces declare
 * shell interop signatures.
 */
using PInvoke;
using Ixtelin.Installer.Core.OS;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Ixtelin.Installer.Core.Security;

namespace Ixtelin.Installer.Core.Install
{
    public class AppLaunchHelper
    {
        #region System APIS

        private const int CSIDL_Desktop = 0;
        private const int SWC_DESKTOP = 8;
        private const int SWFO_NEEDDISPATCH = 1;
        private const int SW_SHOWNORMAL = 1;
        private const int SVGIO_BACKGROUND = 0;
        /// <summary>
        /// Combined with CREATE_NEW_CONSOLE into the creation flags passed to CreateProcessAsUser.
        /// </summary>
        private const int NORMAL_PRIORITY_CLASS = 0x20;

        private static readonly Guid SID_STopLevelBrowser = new Guid(0x4C96BE40, 0x915C, 0x11CF, 0x99, 0xD3, 0x00, 0xAA, 0x00, 0x4A, 0xE8, 0x37);

        #region IServiceProvider, IShellBrowser, IShellView, IShellFolderViewDual, IShellDispatch2, IShellWindows

        [ComImport]
        [Guid("6d5140c1-7436-11ce-8034-00aa006009fa")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IServiceProvider
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            object QueryService(ref Guid guidService, ref Guid riid);
        }

        [ComImport]
        [Guid("000214E2-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellBrowser
        {
            /// <summary>
            /// These placeholder methods fill the twelve vtable slots that come before
            /// QueryActiveShellView, because an IUnknown-based interop interface is bound by
            /// declaration order; removing or reordering them would make the call hit a different
            /// slot.
            /// </summary>
            void VTableGap01();
            void VTableGap02();
            void VTableGap03();
            void VTableGap04();
            void VTableGap05();
            void VTableGap06();
            void VTableGap07();
            void VTableGap08();
            void VTableGap09();
            void VTableGap10();
            void VTableGap11();
            void VTableGap12();
            IShellView QueryActiveShellView();
        }

        [ComImport]
        [Guid("000214E3-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellView
        {
            /// <summary>
            /// As in IShellBrowser, twelve placeholders keep GetItemObject at its vtable position.
            /// </summary>
            void VTableGap01();
            void VTableGap02();
            void VTableGap03();
            void VTableGap04();
            void VTableGap05();
            void VTableGap06();
            void VTableGap07();
            void VTableGap08();
            void VTableGap09();
            void VTableGap10();
            void VTableGap11();
            void VTableGap12();

            [return: MarshalAs(UnmanagedType.Interface)]
            object GetItemObject(uint aspectOfView, ref Guid riid);
        }

        [ComImport]
        [Guid("E7A1AF80-4D96-11CF-960C-0080C7F4EE85")]
        [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        interface IShellFolderViewDual
        {
            /// <summary>
            /// Declared as a dispatch interface, so the runtime resolves the member by name through
            /// IDispatch and no vtable placeholders are needed.
            /// </summary>
            object Application
            {
                [return: MarshalAs(UnmanagedType.IDispatch)]
                get;
            }
        }

        [ComImport,
        Guid("A4C6892C-3BA9-11D2-9DEA-00C04FB16162"),
        InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        public interface IShellDispatch2
        {
            /// <summary>
            /// The optional parameters are marshaled as VARIANTs, so omitted arguments are passed
            /// as missing values rather than nulls.
            /// </summary>
            void ShellExecute([In, MarshalAs(UnmanagedType.BStr)] string File,
                              [In, Optional, MarshalAs(UnmanagedType.Struct)] object vArgs,
                              [In, Optional, MarshalAs(UnmanagedType.Struct)] object vDir,
                              [In, Optional, MarshalAs(UnmanagedType.Struct)] object vOperation,
                              [In, Optional, MarshalAs(UnmanagedType.Struct)] object vShow);
        }

        [ComImport]
        [Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
        [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        interface IShellWindows
        {
            /// <summary>
            /// Returns the found window's dispatch object and gives its window handle through
            /// pHWND.
            /// </summary>
            [return: MarshalAs(UnmanagedType.IDispatch)]
            object FindWindowSW([MarshalAs(UnmanagedType.Struct)] ref object pvarloc, [MarshalAs(UnmanagedType.Struct)] ref object pvarlocRoot, int swClass, out int pHWND, int swfwOptions);
        }

        #endregion

        #endregion

        /// <summary>
        /// Wraps the target in a shortcut file and lets explorer.exe open it; throws
        /// FormatException when GetShortcut cannot build one, for example for a relative path such
        /// as "Tool.exe", which is not an absolute URI.
        /// </summary>
        public static void StartProcessOnOsLoginUserWithoutElevated(string path, string args = "")
        {
            bool isSystem = OSInfo.IsSystem;
            OsLoginUserImpersonator impersonator = null;
            string recentUser = string.Empty;

            if (isSystem)
            {
                // Impersonation stays active for the whole launch and ends in the finally block,
                // including when the launch throws.
                impersonator = new OsLoginUserImpersonator(-1);
            }

            try
            {
                // Expands variables such as %ProgramFiles% first, so GetShortcut receives a path
                // it can recognise as an absolute file location.
                var expandedPath =
                    Environment.ExpandEnvironmentVariables(path);
                var shortcutPath = GetShortcut(expandedPath, args, recentUser);

                if (string.IsNullOrEmpty(shortcutPath))
                    throw new FormatException("path format error.");

                // Explorer receives the .lnk or .url path as its argument and opens it; the
                // process object is only released afterwards, never waited on.
                var process = Process.Start(new ProcessStartInfo(@"explorer.exe", shortcutPath) { UseShellExecute = false });

                process?.Dispose();
            }
            finally
            {
                impersonator?.Dispose();
            }
        }

        /// <summary>
        /// Launches the target directly through the shell with its own folder as working directory;
        /// the path needs a parent directory, since Directory.GetParent returns null for a root and
        /// reading FullName then throws.
        /// </summary>
        public static void StartProcessOnOsLoginUser(string path, string args)
        {
            bool isSystem = false;
            // The identity is disposed right after reading IsSystem, so no token handle is held
            // during the launch.
            using (var id = WindowsIdentity.GetCurrent())
            {
                isSystem = id.IsSystem;
            }

            OsLoginUserImpersonator impersonator = null;
            if (isSystem)
            {
                impersonator = new OsLoginUserImpersonator(-1);
            }

            try
            {
                var proc = Process.Start(new ProcessStartInfo(path, args)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Directory.GetParent(path).FullName
                });

                proc?.Dispose();
            }
            finally
            {
                impersonator?.Dispose();
            }
        }

        /// <summary>
        /// Runs a command line as the user by writing it to a temporary batch file; with empty
        /// arguments Explorer.exe itself is started instead and no file is written.
        /// </summary>
        public static unsafe void StartProcessAsUserWithExplorer(string workingDirectory, string arguments, bool isHiddenWindow, bool closeWindow, ILogger logger)
        {
            var explorerShortcutPath = @"Explorer.exe";
            var batFileName = String.Empty;

            // The full explorer path is used only by the cmd.exe branch when no batch file exists.
            var explorerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            var isBatCreated = false;
            if (!string.IsNullOrEmpty(arguments))
            {
                logger?.LogDebug($"Launching file using user token: \"{explorerShortcutPath}\" " + arguments);

                // Example: arguments "start app.exe" produce a file like %TEMP%\abcd1234.xyz.bat
                // holding that line followed by EXIT, which closes the console once the command
                // has run.
                batFileName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".bat");
                using (TextWriter tw = new StreamWriter(batFileName))
                {
                    logger?.LogDebug("arguments is empty");
                    var argBuilder = new StringBuilder();
                    argBuilder.AppendLine(arguments ?? "");
                    argBuilder.AppendLine("EXIT");
                    tw.Write(argBuilder.ToString());
                    tw.Flush();
                }
                isBatCreated = true;
            }
            else
            {
                // No file is created in this case, and isBatCreated stays false so nothing is
                // deleted later.
                batFileName = explorerShortcutPath;
                logger?.LogDebug($"Launching file using user token: \"{explorerShortcutPath}\"");
            }

            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
            {
                logger?.LogDebug($"Launching process as {id.Name}: WorkingDir = {workingDirectory}, FileName = {explorerShortcutPath}, Arguments = {arguments}, IsHiddenWindow = {isHiddenWindow}");
                // SYSTEM cannot show windows on the user's desktop with its own token, so this
                // branch launches through CreateProcessAsUser under impersonation; otherwise
                // cmd.exe is started with the current token.
                if (id.IsSystem)
                {
                    logger?.LogDebug($"Running as System, so impersonating");
                    using (new OsLoginUserImpersonator(-1))
                    {
                        // newId is read inside the impersonation scope, so newId.Token is the
                        // impersonated user's token used for CreateProcessAsUser.
                        using (WindowsIdentity newId = WindowsIdentity.GetCurrent())
                        {
                            logger?.LogDebug($"Impersonating " + newId.Name);
                            var sa = new Kernel32.SECURITY_ATTRIBUTES();
                            // Win32 structures require their size in the first field before being
                            // passed to the API.
                            sa.nLength = Marshal.SizeOf(sa);
                            var flags = Kernel32.CreateProcessFlags.CREATE_NEW_CONSOLE |
                                        (Kernel32.CreateProcessFlags)NORMAL_PRIORITY_CLASS;
                            var startupInfo = new Kernel32.STARTUPINFO();
                            startupInfo.cb = Marshal.SizeOf(startupInfo);
                            // The desktop name must live in unmanaged memory so its pointer can
                            // sit in STARTUPINFO; it is freed on both the failure and success
                            // paths below.
                            var desktop = Marshal.StringToHGlobalUni(@"winsta0\default");
                            startupInfo.lpDesktop = (char*)desktop.ToPointer();
                            if (isHiddenWindow)
                            {
                                startupInfo.dwFlags = Kernel32.StartupInfoFlags.STARTF_USESHOWWINDOW;
                                // A show value of 0 hides the window, and it only takes effect
                                // because STARTF_USESHOWWINDOW is set.
                                startupInfo.wShowWindow = 0;
                            }
                            var processInfo = new Kernel32.PROCESS_INFORMATION();
                            var ok = Kernel32.CreateProcessAsUser(
                                newId.Token,
                                null,
                                string.IsNullOrEmpty(arguments) ? explorerShortcutPath : explorerShortcutPath + " \"" + batFileName + "\"",
                                sa, sa,
                                false,
                                flags,
                                IntPtr.Zero,
                                workingDirectory,
                                ref startupInfo,
                                out processInfo);

                            // After a successful start the batch file is deleted with a
                            // 5-second delay, which gives cmd time to open and read it before it
                            // disappears. A failed start deletes it below.
                            if (ok && isBatCreated)
                            {
                                // give 5sec waiting and remove the tempBatFile.
                                Task.Factory.StartNew(() =>
                                {
                                    Thread.Sleep(5 * 1000);
                                    File.Delete(batFileName);
                                });
                            }

                            if (!ok)
                            {
                                // The error code is read immediately, before FreeHGlobal or
                                // File.Delete can change the thread's last error.
                                int error = Marshal.GetLastWin32Error();
                                Marshal.FreeHGlobal(desktop);
                                if (isBatCreated)
                                {
                                    File.Delete(batFileName);
                                }
                                logger?.LogDebug($"Failed to create process as user: Error = {error}");
                                throw new InvalidOperationException($"Failed to create {explorerShortcutPath} process: {error}");
                            }
                            Marshal.FreeHGlobal(desktop);

                            // Terminates the started process after one second; failures, including
                            // the exception thrown just below, are caught and only logged, so the
                            // caller never sees a close failure.
                            if (closeWindow)
                            {
                                try
                                {
                                    Thread.Sleep(1 * 1000);
                                    var exitCode = 0;
                                    var closed = Kernel32.TerminateProcess(processInfo.hProcess, exitCode);
                                    if (!closed)
                                    {
                                        int error = Marshal.GetLastWin32Error();
                                        logger?.LogDebug($"Failed to close window as user: Error = {error}");
                                        throw new InvalidOperationException($"Failed to close {explorerShortcutPath} process: {error}");
                                    }
                                }
                                catch (Exception)
                                {
                                    logger?.LogDebug($"Error occured when trying to stop the CMD process to start up the application");
                                }
                            }
                            // Both handles returned in PROCESS_INFORMATION are closed whether or
                            // not the process was terminated.
                            Kernel32.CloseHandle(processInfo.hProcess);
                            Kernel32.CloseHandle(processInfo.hThread);
                        }
                    }
                }
                else
                {
                    //Start cmd process in hidden to launch the app
                    using Process process = new Process();
                    process.StartInfo.WorkingDirectory = workingDirectory;
                    process.StartInfo.FileName = "cmd.exe";
                    // With a batch file cmd runs START /MIN Explorer.exe /C "file.bat", which
                    // begins a separate process; without one the full explorer path is passed.
                    process.StartInfo.Arguments = !isBatCreated ? (explorerPath) : ("START /MIN " + explorerShortcutPath + " /C \"" + batFileName + "\"");
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.UseShellExecute = false;
                    process.Start();

                    // Nothing else to do it's running with the user's token now.
                    try
                    {
                        Thread.Sleep(1 * 1000);
                        // Killing cmd after a second does not end a process it already started
                        // through START, so the launched program keeps running.
                        process?.Kill();

                        if (isBatCreated)
                        {
                            // give 5sec waiting and remove the tempBatFile.
                            Task.Factory.StartNew(() =>
                            {
                                Thread.Sleep(5 * 1000);
                                File.Delete(batFileName);
                            });
                        }
                    }
                    catch (Exception)
                    {
                        logger?.LogDebug($"Error occured when trying to stop the CMD process to start up the application");
                    }
                }
            }
        }

        /// <summary>
        /// Returns a path to a shortcut file, or empty when targetPath is not an absolute URI.
        /// Existing .url and .lnk files are returned unchanged, in any letter case. Example:
        /// "C:\Apps\Tool.exe" with args "-x" writes LwiTempPath\Tool.lnk targeting it with
        /// arguments -x, so two targets with the same file name map to the same shortcut path.
        /// Other schemes such as http get an internet shortcut under a random name.
        /// </summary>
        private static string GetShortcut(string targetPath, string args, string logonUserName = "")
        {
            if (!Uri.TryCreate(targetPath, UriKind.Absolute, out var targetUri))
                return string.Empty;

            if (targetUri.Scheme == Uri.UriSchemeFile || targetUri.Scheme == Uri.UriSchemeFtp)
            {
                var targetExtension = Path.GetExtension(targetPath).Trim().ToLowerInvariant();
                if(targetExtension == ".url" || targetExtension == ".lnk")
                {
                    return targetPath;
                }

                var fileName = Path.GetFileNameWithoutExtension(targetPath);
                var shortcutPath = Path.Combine(GetCurrentLogonTempPath(logonUserName), fileName + ".lnk");

                using (ShellLink shortcut = new ShellLink())
                {
                    shortcut.Target = targetPath;
                    if(!string.IsNullOrEmpty(args))
                    {
                        shortcut.Arguments = args;
                    }
                    shortcut.Save(shortcutPath);
                }

                return shortcutPath;
            }
            else
            {
                var shortcutPath = Path.Combine(GetCurrentLogonTempPath(logonUserName), Path.GetRandomFileName() + ".url");
                using (StreamWriter writer = new StreamWriter(shortcutPath, false))
                {
                    // The [InternetShortcut] section with a URL key is the minimal .url content
                    // the shell needs to open the address.
                    writer.WriteLine("[InternetShortcut]");
                    writer.WriteLine("URL=" + targetPath);
                    writer.Flush();
                }

                return shortcutPath;
            }

        }

        /// <summary>
        /// Ensures Config.LwiTempPath exists and returns it; the userName argument does not affect
        /// the result.
        /// </summary>
        private static string GetCurrentLogonTempPath(string userName)
        {
            if (!Directory.Exists(Config.LwiTempPath))
            {
                Directory.CreateDirectory(Config.LwiTempPath);
            }

            return Config.LwiTempPath;
        }
    }
}
