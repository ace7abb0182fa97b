/*
 * Creates a shortcut file by driving the shell's link COM object. The constructor creates the
 * object, Save sets the target, working folder and arguments and writes the file, and Dispose
 * releases the object. Set Target and Arguments before calling Save, and after Dispose the
 * instance cannot save again.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Ixtelin.Installer.Core.OS
{
    /// <summary>
    /// Writes a Windows .lnk shortcut through the shell's IShellLinkW and IPersistFile.
    /// </summary>
    public class ShellLink : IDisposable
    {
        #region IShellLinkW

        private static readonly Guid CLSID_ShellLink = new Guid("00021401-0000-0000-C000-000000000046");

        /// <summary>
        /// Methods are called by vtable slot, so every method up to SetPath is declared in order.
        /// </summary>
        [ComImport]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellLinkW
        {
            /// <summary>
            /// The getters here are never called but must stay, since each declaration holds one
            /// vtable slot and removing one would make later calls hit the wrong method.
            /// </summary>
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
            void Resolve(IntPtr hwnd, uint fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        #endregion

        /// <summary>
        /// Dispose sets this to null, and a Save after that throws on the null field.
        /// </summary>
        private IShellLinkW _link;

        public ShellLink()
        {
            // Passing throwOnError as true makes the constructor throw if the class cannot be
            // found, instead of passing null on.
            _link = (IShellLinkW)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_ShellLink, true));
        }

        public string Target { get; set; } = string.Empty;

        public string Arguments { get; set; } = string.Empty;

        /// <summary>
        /// The shortcut starts in the target's folder.
        /// </summary>
        public void Save(string path)
        {
            _link.SetPath(Target);
            // GetDirectoryName gives null for a root such as C:\, and that becomes an empty
            // working directory.
            _link.SetWorkingDirectory(Path.GetDirectoryName(Target) ?? string.Empty);
            // A null Arguments is sent as an empty string.
            _link.SetArguments(Arguments ?? string.Empty);
            ((IPersistFile)_link).Save(path, true);
        }

        public void Dispose()
        {
            if (_link != null)
            {
                // Releasing and then clearing the field makes a second Dispose do nothing.
                Marshal.ReleaseComObject(_link);
                _link = null;
            }
        }
    }
}
