/*
 * Writes each log message to the console as a bracketed level tag and the text on one line,
 * followed by the exception's ToString output when one is passed. The five levels share this shape
 * and differ only in their tag.
 */
using System;

namespace Ixtelin.Installer.Core
{
    class DefaultLogger : IIxtelinInstallerCoreLogger
    {
        public void Debug(string message, Exception ex = null)
        {
            // Write without a newline keeps the tag and the message on the same line.
            Console.Write("[DEBUG] ");
            Console.WriteLine(message);

            // WriteLine(object) prints ex.ToString(), which includes the stack trace and inner
            // exceptions.
            if (ex is not null)
            {
                Console.WriteLine(ex);
            }
        }

        public void Error(string message, Exception ex = null)
        {
            Console.Write("[Error] ");
            Console.WriteLine(message);

            if (ex is not null)
            {
                Console.WriteLine(ex);
            }
        }

        public void Fatal(string message, Exception ex = null)
        {
            Console.Write("[Fatal] ");
            Console.WriteLine(message);

            if (ex is not null)
            {
                Console.WriteLine(ex);
            }
        }

        public void Info(string message, Exception ex = null)
        {
            Console.Write("[Info] ");
            Console.WriteLine(message);

            if (ex is not null)
            {
                Console.WriteLine(ex);
            }
        }

        public void Warn(string message, Exception ex = null)
        {
            Console.Write("[Warn] ");
            Console.WriteLine(message);

            if (ex is not null)
            {
                Console.WriteLine(ex);
            }
        }
    }
}
