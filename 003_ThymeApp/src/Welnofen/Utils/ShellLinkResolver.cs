using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using IShellLink = ThymeApp.Utils.IShellLink;

namespace Welnofen.Utils
{
    /// <summary>
    /// The shell's link object, reached through the IShellLink interface Utils declares.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    internal class ShellLink
    {
    }

    /// <summary>
    /// Reads the target of a .lnk file.
    /// </summary>
    public static class ShellLinkResolver
    {
        private const int STGM_READ = 0;
        private const int SLR_NO_UI = 0x1;
        private const int MAX_PATH = 260;

        /// <summary>
        /// The target path of the shortcut, or an empty string when it has none (e.g. a link to a
        /// virtual folder). With resolve, the shell first looks for a target that has moved,
        /// without showing any window.
        /// </summary>
        public static string ResolveShortcut(string lnkPath, bool resolve)
        {
            IShellLink link = (IShellLink)new ShellLink();
            try
            {
                ((IPersistFile)link).Load(lnkPath, STGM_READ);
                if (resolve)
                {
                    // The high word of the flags is the search timeout in milliseconds.
                    link.Resolve(IntPtr.Zero, SLR_NO_UI | (1000 << 16));
                }
                StringBuilder target = new StringBuilder(MAX_PATH);
                link.GetPath(target, target.Capacity, IntPtr.Zero, 0);
                return target.ToString();
            }
            finally
            {
                Marshal.ReleaseComObject(link);
            }
        }

        /// <summary>
        /// The shortcut's target, or null when it cannot be read; whether it is a folder is left to
        /// the caller.
        /// </summary>
        public static string ResolveFolderTarget(string lnkPath)
        {
            try
            {
                return ResolveShortcut(lnkPath, false);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
