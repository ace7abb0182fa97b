using System;
using System.Net.Http;

namespace Ixtelin.Analytics
{
    public class UserActiveSendedArgs : EventArgs
    {
        public UserActiveSendedArgs(bool hasUserSet)
        {
            HasUserSet = hasUserSet;
        }

        /// <summary>
        /// Is set user before send action
        /// </summary>
        public bool HasUserSet { get; }
    }

    public enum DiagnosticsReportTypes
    {
        Error = 0,

        Crash = 1,
    }
}
