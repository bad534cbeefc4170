using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Etier.IconHelper
{
    /// <summary>
    /// Wraps SHGetFileInfo. Each returned Icon is a clone with its own handle, so the caller owns
    /// it and disposes it.
    /// </summary>
    public class IconReader
    {
        /// <summary>
        /// Gets the File Icon
        /// </summary>
        /// <param name="name"></param>
        /// <param name="size"></param>
        /// <param name="linkOverlay"></param>
        /// <returns>Icon</returns>
        public static Icon GetFileIcon(string name, IconSize size, bool linkOverlay)
        {
            Shell32.SHFILEINFO shfi = new Shell32.SHFILEINFO();
            // With SHGFI_USEFILEATTRIBUTES the shell goes by the name's extension and the given
            // attribute, so the file need not exist.
            uint flags = Shell32.SHGFI_ICON | Shell32.SHGFI_USEFILEATTRIBUTES;

            // Flags are combined with +=, which works only because each flag is a separate bit
            // added at most once.
            if (linkOverlay)
                flags += Shell32.SHGFI_LINKOVERLAY;

            /* Check the size specified for return. */
            if (IconSize.Small == size)
                flags += Shell32.SHGFI_SMALLICON; //sets small icon
            else
                flags += Shell32.SHGFI_LARGEICON;

            Shell32.SHGetFileInfo(name,
                Shell32.FILE_ATTRIBUTE_NORMAL,
                ref shfi,
                (uint)Marshal.SizeOf(shfi),
                flags);

            // Copy (clone) the returned icon to a new object, thus allowing us to call
            // DestroyIcon immediately
            Icon icon = (Icon)Icon.FromHandle(shfi.hIcon).Clone();
            // The Icon from FromHandle does not own the handle, so it is cloned before
            // DestroyIcon; destroying first would leave it unusable.
            User32.DestroyIcon(shfi.hIcon); // Cleanup
            return icon;
        }

        /// <summary>
        /// Gets small and normal folder icon
        /// </summary>
        /// <param name="size">
        /// Large or small.
        /// </param>
        public static Icon GetFolderIcon(IconSize size, FolderType folderType)
        {
            uint flags = Shell32.SHGFI_ICON | Shell32.SHGFI_USEFILEATTRIBUTES;

            if (FolderType.Open == folderType)
            {
                flags += Shell32.SHGFI_OPENICON;
            }

            if (IconSize.Small == size)
                flags += Shell32.SHGFI_SMALLICON;
            else
                flags += Shell32.SHGFI_LARGEICON;

            // Get the folder icon
            var shfi = new Shell32.SHFILEINFO();
            // A null name with the directory attribute yields the generic folder icon.
            Shell32.SHGetFileInfo(null,
                Shell32.FILE_ATTRIBUTE_DIRECTORY,
                ref shfi,
                (uint)Marshal.SizeOf(shfi),
                flags);

            // Now clone the icon, so that it can be successfully stored in an ImageList
            var icon = (Icon)Icon.FromHandle(shfi.hIcon).Clone();

            User32.DestroyIcon(shfi.hIcon);	// Cleanup

            return icon;
        }

        //IconSize enum
        public enum IconSize
        { Large, Small }
        //FolderType enum
        public enum FolderType
        { Open, Closed }
    }
}

namespace Etier.IconHelper
{
    public class User32
    {
        [DllImport("User32.dll")]
        public static extern int DestroyIcon(IntPtr hIcon);
    }
}

namespace Etier.IconHelper
{
    public class Shell32
    {
        public const uint SHGFI_ICON = 0x000000100;
        public const uint SHGFI_LINKOVERLAY = 0x000008000;
        public const uint SHGFI_LARGEICON = 0x000000000;
        public const uint SHGFI_SMALLICON = 0x000000001;
        public const uint SHGFI_OPENICON = 0x000000002;
        public const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
        public const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        [StructLayout(LayoutKind.Sequential)]
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [DllImport("Shell32.dll")]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);
    }
}
