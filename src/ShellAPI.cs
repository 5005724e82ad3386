using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace GallaVio.Library
{
	/// <summary>
	/// Asks the Windows shell for the type name and icon of a file or folder.
	/// </summary>
	public sealed class ShellAPI
	{
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
		private struct SHFILEINFO
		{
			public IntPtr hIcon;
			public int iIcon;
			public uint dwAttributes;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)]
			public string szDisplayName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=80)]
			public string szTypeName;
		}

		[DllImport("shell32.dll", CharSet=CharSet.Ansi)]
		static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

		[DllImport("user32.dll")]
		static extern bool DestroyIcon(IntPtr hIcon);

		const uint SHGFI_ICON = 0x000000100;
		const uint SHGFI_TYPENAME = 0x000000400;
		const uint SHGFI_LARGEICON = 0x000000000;
		const uint SHGFI_SMALLICON = 0x000000001;

		/// <summary>
		/// Gets the shell's type name of an existing file or folder, e.g. "File Folder".
		/// </summary>
		public static string GetFileDescription(string path)
		{
			SHFILEINFO info = new SHFILEINFO();
			if(SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_TYPENAME) == IntPtr.Zero)
				return "";
			return info.szTypeName;
		}

		/// <summary>
		/// Gets the shell's icon of an existing file or folder, large (32 px) or small (16 px).
		/// </summary>
		public static Image ExtractIcon(string path, bool largeIcon)
		{
			SHFILEINFO info = new SHFILEINFO();
			uint flags = SHGFI_ICON | (largeIcon ? SHGFI_LARGEICON : SHGFI_SMALLICON);
			if(SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf(info), flags) == IntPtr.Zero || info.hIcon == IntPtr.Zero)
				return null;

			Image icon = Icon.FromHandle(info.hIcon).ToBitmap();
			DestroyIcon(info.hIcon);
			return icon;
		}
	}
}
