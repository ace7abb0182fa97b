/*
 * Makes the calling thread act as the user signed in to a Windows session for the object's
 * lifetime. The constructor fetches that session's user token and impersonates it, and Dispose
 * reverts the thread and closes the token. Impersonation belongs to a thread, so Dispose has to
 * run on the thread that built the object. Each failure throws a Win32Exception that carries the
 * Windows error code.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Ixtelin.Installer.Core.Security
{
    /// <summary>
    /// Impersonates the user signed in to a Windows session while alive; Dispose reverts. Session
    /// -1 is the active console session. Needs the system account.
    /// </summary>
    public class OsLoginUserImpersonator : IDisposable
    {
        #region System APIS

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ImpersonateLoggedOnUser(IntPtr hToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool RevertToSelf();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        #endregion

        private IntPtr _userToken;
        private bool _impersonating;

        public OsLoginUserImpersonator(int sessionId)
        {
            // For example, -1 becomes the id of the active console session, and any other value is
            // passed on unchanged as the session id.
            var session = sessionId == -1 ? WTSGetActiveConsoleSessionId() : (uint)sessionId;
            if (!WTSQueryUserToken(session, out _userToken))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            if (!ImpersonateLoggedOnUser(_userToken))
            {
                // The error is read before CloseHandle, because CloseHandle may replace the
                // thread's last error.
                var error = Marshal.GetLastWin32Error();
                // Dispose never runs for a constructor that throws, so the token is closed here.
                CloseHandle(_userToken);
                _userToken = IntPtr.Zero;
                throw new Win32Exception(error);
            }
            _impersonating = true;
        }

        public void Dispose()
        {
            // Clearing the flag and zeroing the handle make a second Dispose do nothing.
            if (_impersonating)
            {
                RevertToSelf();
                _impersonating = false;
            }

            if (_userToken != IntPtr.Zero)
            {
                CloseHandle(_userToken);
                _userToken = IntPtr.Zero;
            }
        }
    }
}
