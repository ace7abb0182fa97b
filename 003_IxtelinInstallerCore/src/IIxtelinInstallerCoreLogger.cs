/*
 * Logging interface the installer core writes through, with one method per severity from Debug to
 * Fatal, each taking a message and an optional exception.
 */
using System;

namespace Ixtelin.Installer.Core
{
    /// <summary>
    /// The core's own logging abstraction.
    /// </summary>
    public interface IIxtelinInstallerCoreLogger
    {
        void Debug(string message, Exception ex = null);

        void Error(string message, Exception ex = null);

        void Fatal(string message, Exception ex = null);

        void Info(string message, Exception ex = null);

        void Warn(string message, Exception ex = null);
    }
}
