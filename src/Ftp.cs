using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace GallaVio.Net
{	
	#region Main Ftp Class
	/// <summary>
	/// Encapsulates the Windows Ftp libraries for connecting and transferring files to / from an Ftp server.
	/// </summary>
	[DefaultEvent("ConnectionStateEventHandler")]
	[DefaultProperty("TransferMode")]
	[Description("Encapsulates connecting to and transferring files to / from an Ftp server.")]
	public sealed class Ftp : Component
	{
		#region Enums

		/// <summary>
		/// Represents the current connection state - passed in the ConnectionState event.
		/// </summary>
		[Description("Represents the current connection state - passed in the ConnectionState event.")]
		public enum ConnectionStatus : int
		{
			/// <summary>
			/// The connection has been closed.
			/// </summary>
			[Description("The connection has been closed.")]
			NotConnected,

			/// <summary>
			/// A connection has been made to a server.
			/// </summary>
			[Description("A connection has been made to a server.")]
			Connected,

			/// <summary>
			/// The connection was lost.
			/// </summary>
			[Description("The connection was lost.")]
			ConnectionDropped
		}

		/// <summary>
		/// Represents the type of file transfer to use
		/// </summary>
		[Description("Represents the transfer type to use for file transfers.")]
		public enum TransferType : int
		{
			/// <summary>
			/// Files will be transferred as binary.
			/// </summary>
			[Description("Files will be transferred as binary.")]
			Binary = 2,

			/// <summary>
			/// Files will be transferred as ASCII.
			/// </summary>
			[Description("Files will be transferred as ASCII.")]
			Ascii = 1
		}

		/// <summary>
		/// Represents the type of a ListItem object
		/// </summary>
		[Description("Represents the type of a ListItem object.")]
		public enum ListItemType : int
		{
			/// <summary>
			/// The item is a File.
			/// </summary>
			[Description("The item is a File.")]
			File,

			/// <summary>
			/// The item is a Folder.
			/// </summary>
			[Description("The item is a Folder.")]
			Folder
		}

		/// <summary>
		/// Represents the sort order to use for the SortList method
		/// </summary>
		[Description("Represents the sort order to use for the SortList method.")]
		public enum ListSortOrder : int
		{
			/// <summary>
			/// Sort the list with folders ascending, then files ascending.
			/// </summary>
			[Description("Sort the list with folders ascending, then files ascending.")]
			FolderFileAsc,

			/// <summary>
			/// Sort the list with folders descending, then files descending.
			/// </summary>
			[Description("Sort the list with folders descending, then files descending.")]
			FolderFileDesc,

			/// <summary>
			/// Sort the list by name ascending, mixing folders with files.
			/// </summary>
			[Description("Sort the list by name ascending, mixing folders with files.")]
			NameAsc,

			/// <summary>
			/// Sort the list by name descending, mixing folders with files.
			/// </summary>
			[Description("Sort the list by name descending, mixing folders with files.")]
			NameDesc
		}

		#endregion

		#region Event Delegates
		/// <summary>
		/// The delegate for the ConnectionState event.
		/// </summary>
		[Description("The delegate for the ConnectionState event.")]
		public delegate void ConnectionStateEventHandler(object sender, ConnectionStateEventArgs e);

		/// <summary>
		/// The delegate for the ServerResponse event.
		/// </summary>
		[Description("The delegate for the ServerResponse event.")]
		public delegate void ServerResponseEventHandler(object sender, ServerResponseEventArgs e);

		/// <summary>
		/// The delegate for the LocalDirectoryChanged / RemoteDirectoryChanged events.
		/// </summary>
		[Description("The delegate for the LocalDirectoryChanged / RemoteDirectoryChanged events.")]
		public delegate void DirectoryChangedEventHandler(object sender, DirectoryChangedEventArgs e);

		/// <summary>
		/// The delegate for the TransferStarting event.
		/// </summary>
		[Description("The delegate for the TransferStarting event.")]
		public delegate void TransferStartingEventHandler(object sender, TransferStartingEventArgs e);

		/// <summary>
		/// The delegate for the TransferProgress event.
		/// </summary>
		[Description("The delegate for the TransferProgress event.")]
		public delegate void TransferProgressEventHandler(object sender, TransferProgressEventArgs e);

		/// <summary>
		/// The delegate for the TransferCancelling / TransferComplete events.
		/// </summary>
		[Description("The delegate for the TransferCancelling / TransferComplete events.")]
		public delegate void TransferEventHandler(object sender, TransferEventArgs e);
		#endregion

		#region External
		[DllImport("wininet.dll", SetLastError=true)]
		static extern int InternetOpenA(string Agent, int AccessType, string ProxyName, string ProxyBypass, int Flags);

		[DllImport("wininet.dll", SetLastError=true)]
		static extern int InternetConnectA(int hInternetSession, string Server, int Port, string User, string Password, int Service, int Flags, int Context);

		[DllImport("wininet.dll", SetLastError=true)]
		static extern int InternetCloseHandle(int hInet);

		[DllImport("wininet.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		static extern bool FtpGetCurrentDirectoryA(
			int hFtpSession,
			[In, Out, MarshalAs(UnmanagedType.LPArray)] byte[] lpszCurrentDirectory,
			ref int ldwSize);

		[DllImport("wininet.dll", SetLastError=true)]
		static extern bool FtpSetCurrentDirectoryA(int hFtpSession, string lpszDirectory);
		
		[DllImport("wininet.dll", SetLastError=true)]
		static extern bool FtpRenameFileA(int hFtpSession, string lpszFrom, string lpszTo);

		[DllImport("wininet.dll", SetLastError=true)]
		static extern bool FtpCreateDirectoryA(int hFtpSession, string lpszDirectory);

		[DllImport("wininet.dll", SetLastError=true)]
		static extern bool FtpRemoveDirectoryA(int hFtpSession, string lpszDir);

		[DllImport("wininet.dll", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern int FtpFindFirstFileA(int hFtpSession,
			[In, MarshalAs(UnmanagedType.LPStr)] string lpszSearchFile,out WIN32_FIND_DATA lpFindFileData,int dwFlags,int dwContent);

		[DllImport("wininet.dll", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern bool InternetFindNextFileA(int hFind,out WIN32_FIND_DATA lpvFindData);

		[DllImport("wininet.dll", SetLastError=true)]
		static extern bool FtpGetFileA(
			int hFtpSession, 
			[In, MarshalAs(UnmanagedType.LPStr)] string lpszRemoteFile, 
			[In, MarshalAs(UnmanagedType.LPStr)] string lpszNewFile,
			bool fFailIfExists, 
			uint dwFlagsAndAttributes, 
			int dwFlags,
			int dwContext
			);

		[DllImport("wininet.dll", SetLastError=true)]
		static extern bool FtpPutFileA(
			int hFtpSession, 
			[In, MarshalAs(UnmanagedType.LPStr)] string lpszLocalFile, 
			[In, MarshalAs(UnmanagedType.LPStr)] string lpszRemoteFile, 
			int dwFlags, 
			int dwcontext
			);

		[DllImport("wininet.dll", SetLastError=true)]
		static extern bool FtpCommandA(int hFtpSession, bool fExpectResponse, int dwFlags, string lpszCommand, int dwcontext, int phFtpCommand);

		[DllImport("wininet.dll", SetLastError=true)]
		static extern bool FtpDeleteFileA(
			int hFtpSession,
			[In, MarshalAs(UnmanagedType.LPStr)] string lpszFileName
			);

		[DllImport("wininet.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		static extern bool InternetGetLastResponseInfoA(ref int lpdwError, StringBuilder lpszBuffer, ref int lpdwBufferLength);

		[DllImport("wininet.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		static extern int FtpOpenFileA(
			int hFtpSession,
			[In, MarshalAs(UnmanagedType.LPStr)] string lpszFileName,
			uint lAccess,
			uint lFlags, 
			int lContext
			);

		[DllImport("wininet.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		static extern bool InternetReadFile(int hFile,
			[In, Out, MarshalAs(UnmanagedType.LPArray)] byte[] lpszBuffer,
			int lNumBytesToRead, 
			ref int lNumberOfBytesRead);

		[DllImport("wininet.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		static extern bool InternetWriteFile(
			int hFile,
			[In, Out, MarshalAs(UnmanagedType.LPArray)] byte[] lpszBuffer,
			int lNumBytesToWrite, 
			ref int lNumberOfBytesWrite);

		[DllImport("kernel32.dll", EntryPoint="FileTimeToSystemTime", SetLastError=true)]
		static extern bool FileTimeToSystemTime(ref System.Runtime.InteropServices.FILETIME lpFileTime, ref SYSTEMTIME lpSystemTime);

		[DllImport("Kernel32.dll")]
		private static extern int FormatMessage(int flags, IntPtr source, int messageId, int languageId, StringBuilder buffer, int size, IntPtr arguments);

		/// <summary>
		/// A win32 struct used in retrieving the details of a file from a Win32 search.
		/// </summary>
		private struct WIN32_FIND_DATA 
		{
			public uint FileAttributes;
			public System.Runtime.InteropServices.FILETIME CreationTime;
			public System.Runtime.InteropServices.FILETIME LastAccessTime;
			public System.Runtime.InteropServices.FILETIME LastWriteTime;
			public uint FileSizeHigh;
			public uint FileSizeLow; 
			public uint Reserved0;        
			public uint Reserved1; 
			[MarshalAs(UnmanagedType.ByValTStr,SizeConst=MAX_PATH)]
			public string FileName;        
			[MarshalAs(UnmanagedType.ByValTStr,SizeConst=14)]
			public string AlternateFileName;
		}

		/// <summary>
		/// A win32 struct used in converting system time.
		/// </summary>
		private struct SYSTEMTIME 
		{
			public short Year;
			public short Month;
			public short DayOfWeek;
			public short Day;
			public short Hour;
			public short Minute;
			public short Second;
			public short Milliseconds;
		}

		#endregion

		#region Constants
		const int MAX_PATH = 260;
		const int FTP_TRANSFER_TYPE_ASCII = 0x00000001;
		const int FTP_TRANSFER_TYPE_BINARY = 0x00000002;
		const uint INTERNET_FLAG_RELOAD	= 0x80000000;
		const int  INTERNET_FLAG_NO_CACHE_WRITE = 0x04000000;
		const int  INTERNET_FLAG_PASSIVE = 0x08000000;
		const int  INTERNET_SERVICE_FTP = 1;
		const int INTERNET_OPEN_TYPE_PRECONFIG = 0;
		const int INTERNET_INVALID_PORT_NUMBER = 0;
		const uint GENERIC_READ = 0x80000000;
		const uint GENERIC_WRITE = 0x40000000;
		const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
		const int ERROR_NO_MORE_FILES = 18;
		const int FILE_ATTRIBUTE_DIRECTORY = 0x0010;            
		const int NO_ERROR = 0;
		const long MAXDWORD = 0xffffffff;
		#endregion

		#region Private Instance Variables
		int m_iInternet = 0;
		int m_iConnection = 0;
		bool m_bConnected = false;
		string m_sServer = "";
		string m_sUserID = "ftp";
		string m_sPassword = "ftp";
		int m_iPort = 21;
		bool m_bPassive = false;
		string m_sLoginRoot = "";
		string m_sLastError = "";
		bool m_bAdjustLocalFileTimes = true;
		bool m_bBackgroundTransfer = true;
		int m_iConnectTimeOutMS = 0;
		bool m_bInternalMessages = true;
		bool m_bAlwaysIncludeFolders = true;
		string m_sWildCard = "*.*";
		string m_sRemoteDirectory = "";
		string m_sLocalDirectory = "";
		TransferType m_iTransferType = TransferType.Binary;
		#endregion

		#region Private Constants
		/// <summary>
		/// Xml constants
		/// </summary>
		private const string XmlFtpRoot = "gallavioftp";
		private const string XmlFtpFolder = "folder";
		private const string XmlFtpFile = "file";
		private const string XmlFtpAttrVersion = "version";
		private const string XmlFtpAttrConnected = "connected";
		private const string XmlFtpAttrDir = "dir";
		private const string XmlFtpAttrServer = "server";
		private const string XmlFtpAttrUserID = "userId";
		private const string XmlFtpAttrPort = "port";
		private const string XmlFtpAttrName = "name";
		private const string XmlFtpAttrSize = "size";
		private const string XmlFtpAttrType = "type";
		private const string XmlFtpAttrDateTime = "dateTime";
		private const string XmlFtpAttrRemote = "remote";

		/// <summary>
		/// WinInet Ftp constants
		/// </summary>
		private const string m_sUserAgent = "GallaVio.NET.Ftp Component";
		private const int m_iBytesBuff = 4096;
		#endregion

		#region Events
		#region ConnectionStateEvent
		#region Delegate Args Class
		/// <summary>
		/// Arguments for the ConnectionState event.
		/// </summary>
		[Description("Arguments for the ConnectionState event.")]
		public class ConnectionStateEventArgs : EventArgs
		{
			/// <summary>
			/// The current connection state.
			/// </summary>
			[Description("The current connection state.")]
			public ConnectionStatus State;
			/// <summary>
			/// Internal use only
			/// </summary>
			public ConnectionStateEventArgs(ConnectionStatus state) : base() {State = state;}
		}
		#endregion

		private ConnectionStateEventHandler ConnectionStateEventHandlerList=null;
		[Description("Raised when connection to the server is gained or lost.")]
		public event ConnectionStateEventHandler ConnectionState
		{
			add {ConnectionStateEventHandlerList+=value;}
			remove {ConnectionStateEventHandlerList-=value;}
		}
		#endregion

		#region ServerResponseEvent
		#region Delegate Args Class
		/// <summary>
		/// Arguments for the ServerResponse event.
		/// </summary>
		[Description("Arguments for the ServerResponse event.")]
		public class ServerResponseEventArgs : EventArgs
		{
			/// <summary>
			/// The server response message.
			/// </summary>
			[Description("The server response message.")]
			public string Message;
			/// <summary>
			/// Internal use only
			/// </summary>
			public ServerResponseEventArgs(string message) : base() {Message = message;}
		}
		#endregion
		private ServerResponseEventHandler ServerResponseEventHandlerList=null;
		[Description("Raises Ftp server response messages.")]
		public event ServerResponseEventHandler ServerResponse
		{
			add {ServerResponseEventHandlerList+=value;}
			remove {ServerResponseEventHandlerList-=value;}
		}
		#endregion

		#region LocalDirectoryChangedEvent
		#region Delegate Args Class
		/// <summary>
		/// Arguments for the LocalDirectoryChanged / RemoteDirectoryChanged events.
		/// </summary>
		[Description("Arguments for the LocalDirectoryChanged / RemoteDirectoryChanged events.")]
		public class DirectoryChangedEventArgs : EventArgs
		{
			/// <summary>
			/// The current directory.
			/// </summary>
			[Description("The current directory.")]
			public string Path;
			/// <summary>
			/// Internal use only
			/// </summary>
			public DirectoryChangedEventArgs(string path) : base() {Path = path;}
		}
		#endregion
		private DirectoryChangedEventHandler LocalDirectoryChangedEventHandlerList=null;
		[Description("Raised when local directory changes.")]
		public event DirectoryChangedEventHandler LocalDirectoryChanged
		{
			add {LocalDirectoryChangedEventHandlerList+=value;}
			remove {LocalDirectoryChangedEventHandlerList-=value;}
		}
		#endregion
	
		#region RemoteDirectoryChangedEvent
		// uses the same delegate args as LocalDirectoryChangedEvent
		private DirectoryChangedEventHandler RemoteDirectoryChangedEventHandlerList=null;
		[Description("Raised when remote directory changes.")]
		public event DirectoryChangedEventHandler RemoteDirectoryChanged
		{
			add {RemoteDirectoryChangedEventHandlerList+=value;}
			remove {RemoteDirectoryChangedEventHandlerList-=value;}
		}
		#endregion

		#region TransferStartingEvent
		#region Delegate Args Class
		/// <summary>
		/// Base arguments for the Transfer events.
		/// </summary>
		[Description("Base arguments for the Transfer events.")]
		public class TransferEventArgs : EventArgs
		{
			/// <summary>
			/// The remote file.
			/// </summary>
			[Description("The remote file.")]
			public string RemoteFile;
			/// <summary>
			/// The local file.
			/// </summary>
			[Description("The local file.")]
			public string LocalFile;
			/// <summary>
			/// Whether the file is being downloaded or uploaded.
			/// </summary>
			[Description("Whether the file is being downloaded or uploaded.")]
			public bool IsDownloading;
			/// <summary>
			/// Internal use only
			/// </summary>
			public TransferEventArgs(string remoteFile, string localFile, bool isDownloading) : base()
			{
				RemoteFile = remoteFile;
				LocalFile = localFile;
				IsDownloading = isDownloading;
			}
		}
		/// <summary>
		/// Arguments for the TransferStarting event.
		/// </summary>
		[Description("Arguments for the TransferStarting event.")]
		public class TransferStartingEventArgs : TransferEventArgs
		{
			/// <summary>
			/// The total file size.
			/// </summary>
			[Description("The total file size.")]
			public long TotalBytes;
			/// <summary>
			/// Whether to cancel the transfer.
			/// </summary>
			[Description("Whether to cancel the transfer.")]
			public bool Cancel=false;
			/// <summary>
			/// Internal use only
			/// </summary>
			public TransferStartingEventArgs(string remoteFile, string localFile, bool isDownloading, long totalBytes) : base(remoteFile, localFile, isDownloading) {TotalBytes = totalBytes;}
		}
		#endregion
		private TransferStartingEventHandler TransferStartingEventHandlerList=null;
		[Description("Raised when a transfer is started.")]
		public event TransferStartingEventHandler TransferStarting
		{
			add {TransferStartingEventHandlerList+=value;}
			remove {TransferStartingEventHandlerList-=value;}
		}
		#endregion

		#region TransferProgressEvent
		#region Delegate Args Class
		/// <summary>
		/// Arguments for the TransferProgress event.
		/// </summary>
		[Description("Arguments for the TransferProgress event.")]
		public class TransferProgressEventArgs : TransferStartingEventArgs
		{
			/// <summary>
			/// The amount of bytes transferred so far.
			/// </summary>
			[Description("The amount of bytes transferred so far.")]
			public long TransferredBytes;
			/// <summary>
			/// Internal use only
			/// </summary>
			public TransferProgressEventArgs(string remoteFile, string localFile, bool isDownloading, long totalBytes, long transferredBytes) : base(remoteFile, localFile, isDownloading, totalBytes) {TransferredBytes = transferredBytes;}
		}
		#endregion
		private TransferProgressEventHandler TransferProgressEventHandlerList=null;
		[Description("Raised to give progress of a file transfer.")]
		public event TransferProgressEventHandler TransferProgress
		{
			add {TransferProgressEventHandlerList+=value;}
			remove {TransferProgressEventHandlerList-=value;}
		}
		#endregion

		#region TransferCancellingEvent
		// uses TransferEventArgs
		private TransferEventHandler TransferCancellingEventHandlerList=null;
		[Description("Raised when a file transfer is cancelled.")]
		public event TransferEventHandler TransferCancelling
		{
			add {TransferCancellingEventHandlerList+=value;}
			remove {TransferCancellingEventHandlerList-=value;}
		}
		#endregion

		#region TransferCompleteEvent
		// uses TransferEventArgs
		private TransferEventHandler TransferCompleteEventHandlerList=null;
		[Description("Raised when a file transfer is completed.")]
		public event TransferEventHandler TransferComplete
		{
			add {TransferCompleteEventHandlerList+=value;}
			remove {TransferCompleteEventHandlerList-=value;}
		}

		#endregion

		#endregion

		#region Helper Classes
		internal class Connection
		{
			int InternetHandle;
			string Server;
			int Port;
			string User;
			string Password;
			int Flags;

			public int ConnectionHandle = 0;
			public int LastError = 0;

			public Connection(int internetHandle, string server, int port, string user, string password, int flags)
			{
				InternetHandle = internetHandle;
				Server = server;
				Port = port;
				User = user;
				Password = password;
				Flags = flags;
			}

			/// <summary>
			/// Runs either on the caller's thread or on the timeout thread in Connect. The last
			/// Win32 error is per-thread, so it must be captured here on the same thread as
			/// InternetConnectA, before anything else can overwrite it.
			/// </summary>
			public void Connect()
			{
				ConnectionHandle = Ftp.InternetConnectA(InternetHandle, Server, Port, User, Password, INTERNET_SERVICE_FTP, Flags, 0);
				LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
			}
		}

		/// <summary>
		/// A helper class for sorting a folder listing by name ascending.
		/// </summary>
		private class ListSortAsc:IComparer   
		{
			#region IComparer Members

			public int Compare(object x, object y)
			{
				ListItem lx = (ListItem)x;
				ListItem ly = (ListItem)y;

				// The comparison is case-insensitive, so "B.txt" and "b.txt" compare equal and
				// their relative order is not fixed by ArrayList.Sort.
				return lx.Name.ToLower().CompareTo(ly.Name.ToLower());
			}

			#endregion
		}

		/// <summary>
		/// A helper class for sorting a folder listing by name descending.
		/// </summary>
		private class ListSortDesc:IComparer   
		{
			#region IComparer Members

			public int Compare(object x, object y)
			{
				ListItem lx = (ListItem)x;
				ListItem ly = (ListItem)y;

				return -lx.Name.ToLower().CompareTo(ly.Name.ToLower());
			}

			#endregion
		}
		#endregion

		#region ListItem
		/// <summary>
		/// Represents a file or folder in a directory listing.
		/// </summary>
		[Description("Represents a file or folder in a directory listing.")]
		[DefaultProperty("Name")]
		public class ListItem
		{
			private string m_Name;
			private DateTime m_DateTime;
			private long m_Size;
			private string m_Description;
			private ListItemType m_ItemType;
			private string m_OwnerFolder;
			private bool m_RemoteItem;

			/// <summary>
			/// Creates a list item with its details.
			/// </summary>
			[Description("Represents a file or folder in a directory listing.")]
			public ListItem(bool remoteItem, string ownerFolder, ListItemType itemType, string name, long size, DateTime timeStamp)
			{
				Clear();
				m_Name = name;
				m_Size = size;
				m_DateTime = timeStamp;
				m_RemoteItem = remoteItem;
				m_ItemType = itemType;
				m_OwnerFolder = ownerFolder;

				string sFile;
				if(m_RemoteItem)
				{
					// use a temporary local file to obtain the shell description
					sFile = MakeLocalFileFromRemote(m_ItemType, m_Name);
					m_Description = GallaVio.Library.ShellAPI.GetFileDescription(sFile);
					if(m_ItemType == ListItemType.File)
						File.Delete(sFile);
				}
				else
				{
					sFile = GetLocalPath();
					m_Description = GallaVio.Library.ShellAPI.GetFileDescription(sFile);
				}
			}

			/// <summary>
			/// Creates an empty list item.
			/// </summary>
			[Description("Represents a file or folder in a directory listing.")]
			public ListItem()
			{
				Clear();
			}

			/// <summary>
			/// Clears the item details.
			/// </summary>
			[Description("Clears the item details.")]
			public void Clear()
			{
				m_Name = "";
				m_DateTime = System.DateTime.Now;
				m_Size = 0;
				m_Description = "";
				m_ItemType = ListItemType.File;
				m_OwnerFolder = "";
				m_RemoteItem = false;
			}

			/// <summary>
			/// Gets the icon for the file or folder.
			/// </summary>
			[Description("Gets the icon for the file or folder.")]
			public System.Drawing.Image GetIcon(bool getLargeIcon)
			{
				string sFile;
				if(m_RemoteItem)
				{
					sFile = MakeLocalFileFromRemote(m_ItemType, m_Name);
				}
				else
				{
					sFile = GetLocalPath();
				}

				System.Drawing.Image icon = GallaVio.Library.ShellAPI.ExtractIcon(sFile, getLargeIcon);
				if(m_RemoteItem && m_ItemType == ListItemType.File)
					File.Delete(sFile);

				return icon;
			}

			/// <summary>
			/// Gets or Sets the name of the file or folder.
			/// </summary>
			[Description("Gets or Sets the name of the file or folder.")]
			public string Name
			{
				get {return m_Name;}
				set {m_Name = value;}
			}

			/// <summary>
			/// Gets or Sets the item timestamp.
			/// </summary>
			[Description("Gets or Sets the item timestamp.")]
			public DateTime DateTime
			{
				get {return m_DateTime;}
				set {m_DateTime = value;}
			}

			/// <summary>
			/// Gets or Sets the item size in bytes (used for files only).
			/// </summary>
			[Description("Gets or Sets the item size in bytes (used for files only).")]
			public long Size
			{
				get {return m_Size;}
				set {m_Size = value;}
			}

			/// <summary>
			/// Gets or Sets the description of the item.
			/// </summary>
			[Description("Gets or Sets the description of the item.")]
			public string Description
			{
				get {return m_Description;}
				set {m_Description = value;}
			}

			/// <summary>
			/// Gets or Sets the type of the item (file or folder).
			/// </summary>
			[Description("Gets or Sets the type of the item (file or folder).")]
			public ListItemType ItemType
			{
				get {return m_ItemType;}
				set {m_ItemType = value;}
			}

			/// <summary>
			/// Gets or Sets the name of the folder that contains the item.
			/// </summary>
			[Description("Gets or Sets the name of the folder that contains the item.")]
			public string OwnerFolder
			{
				get {return m_OwnerFolder;}
				set {m_OwnerFolder = value;}
			}

			/// <summary>
			/// Gets or Sets whether the item is on a remote Ftp server.
			/// </summary>
			[Description("Gets or Sets whether the item is on a remote Ftp server.")]
			public bool IsRemoteItem
			{
				get {return m_RemoteItem;}
				set {m_RemoteItem = value;}
			}

			/// <summary>
			/// Gets a string representation of the list item.
			/// </summary>
			[Description("Gets a string representation of the list item.")]
			public override string ToString()
			{
				string sText = ItemType.ToString() + " " + Name + " " + DateTime.ToString();
				if(Size > 0)
					return sText + " " + Size + " byte(s)";

				return sText;
			}

			/// <summary>
			/// Builds the full path of a local item.
			/// </summary>
			private string GetLocalPath()
			{
				// A separator is inserted only when the owner folder is non-empty and has no
				// trailing separator. An empty owner folder returns the bare name.
				if(m_OwnerFolder.Length > 0 && !m_OwnerFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
					return m_OwnerFolder + Path.DirectorySeparatorChar + m_Name;

				return m_OwnerFolder + m_Name;
			}

			/// <summary>
			/// Creates a temporary local file with the same extension as a remote file.
			/// </summary>
			private string MakeLocalFileFromRemote(ListItemType itemType, string fileName)
			{
				// folders use the temp folder
				if(itemType == ListItemType.Folder)
					return Path.GetTempPath();

				// GetTempFileName creates an empty file, which is deleted before the name is
				// reused with the remote extension. For example, "tmp1A2.tmp" becomes
				// "tmp1A2.txt". The shell needs a real file, so one is written there.
				string sFile = Path.GetTempFileName();
				File.Delete(sFile);
				sFile = Path.ChangeExtension(sFile, Path.GetExtension(fileName));

				StreamWriter w = new StreamWriter(sFile);
				w.WriteLine("Temp file to get details for '" + fileName + "'");
				w.Close();
				return sFile;
			}
		}
		#endregion

		#region Constructors and Destructors
		/// <summary>
		/// Default constructor
		/// </summary>
		public Ftp() : base()
		{
			// set the default local directory
			try
			{
				m_sLocalDirectory = Path.GetDirectoryName(Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location));
			}
			catch
			{
				m_sLocalDirectory = "C:\\";
			}
		}

		/// <summary>
		/// Container constructor
		/// </summary>
		public Ftp([Description("The VS designer container.")] System.ComponentModel.IContainer container) : this()
		{
			container.Add(this);
		}

		/// <summary>
		/// Alternate constructor
		/// </summary>
		/// <param name="server">The server to connect to</param>
		/// <param name="user">The user to log on as</param>
		/// <param name="password">The users password</param>
		public Ftp([Description("The server to connect to.")] string server, [Description("The username for the server.")] string user, [Description("The password for the user.")] string password) : this()
		{
			// server connection
			Connect(server, user, password, 21, false);
		}

		/// <summary>
		/// Alternate constructor
		/// </summary>
		/// <param name="server">The server to connect to</param>
		/// <param name="user">The user to log on as</param>
		/// <param name="password">The users password</param>
		/// <param name="port">The port to connect to - defaults to 21</param>
		public Ftp([Description("The server to connect to.")] string server, [Description("The username for the server.")] string user, [Description("The password for the user.")] string password, [Description("The port to connect to (default is 21).")] int port) : this()
		{
			// server connection
			Connect(server, user, password, port, false);
		}

		/// <summary>
		/// Alternate constructor
		/// </summary>
		/// <param name="server">The server to connect to</param>
		/// <param name="user">The user to log on as</param>
		/// <param name="password">The users password</param>
		/// <param name="port">The port to connect to - defaults to 21</param>
		/// <param name="isPassive">Whether the connection should be passive</param>
		public Ftp([Description("The server to connect to.")] string server, [Description("The username for the server.")] string user, [Description("The password for the user.")] string password, [Description("The port to connect to (default is 21).")] int port, [Description("Whether the connection is passive.")] bool isPassive) : this()
		{
			// server connection
			Connect(server, user, password, port, isPassive);
		}

		/// <summary>
		/// Destructor - clean up connection
		/// </summary>
		~Ftp()
		{			
			Disconnect();
		}

		/// <summary>
		/// Implements Dispose to disconnect from the server.
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			Disconnect();
		}

		#endregion

		#region Public Properties

		#region AdjustLocalFileTimes
		/// <summary>
		/// Determines whether timestamps of downloaded files should be changed to match the timestamp on the server.
		/// </summary>
		[BrowsableAttribute(true)]
		[Description("Gets or sets whether the times on downloaded files should be adjusted to match the file time on the server (Full Version only).")]
		public bool AdjustLocalFileTimes
		{
			get
			{
				return m_bAdjustLocalFileTimes;
			}
			set
			{
				m_bAdjustLocalFileTimes = value;
			}
		}

		/// <summary>
		/// Used internally by the VS designer
		/// </summary>
		[Description("Design-time Support")]
		[BrowsableAttribute(false)]
		public void ResetAdjustLocalFileTimes()
		{
			m_bAdjustLocalFileTimes = true;
		}

		/// <summary>
		/// Used internally by the VS designer
		/// </summary>
		[BrowsableAttribute(false)]
		[Description("Design-time Support")]
		public bool ShouldSerializeAdjustLocalFileTimes()
		{
			// The value is serialized only when it differs from its default of true.
			return !m_bAdjustLocalFileTimes;
		}
		#endregion
		
		#region AlwaysIncludeFolders
		/// <summary>
		/// Determines whether to include a list of folders when using a wildcard
		/// </summary>
		[Description("Gets or sets whether listings that are filtered by setting the Wildcard property should always include folders.")]
		[DefaultValue(true)]
		public bool AlwaysIncludeFolders
		{
			get
			{
				return m_bAlwaysIncludeFolders;
			}
			set
			{
				m_bAlwaysIncludeFolders = value;
			}
		}

		#endregion

		#region CD
		/// <summary>
		/// Gets or sets the current directory on the remote server.
		/// </summary>
		[BrowsableAttribute(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Description("Gets or sets the current directory on the remote server.")]
		public string CD
		{
			get
			{
				int iBuffSize=  1024;
				bool bResult = false;

				// buffer to write remote directory to
				byte[] buff = new Byte[iBuffSize];

				RaiseInternalMessage("PWD");

				// get remote directory
				bResult = FtpGetCurrentDirectoryA(m_iConnection, buff, ref iBuffSize);	
				
				// iBuffSize now holds the length WinINet wrote, so only that many bytes are turned
				// into characters. Each byte is mapped directly to one char, which suits
				// single-byte ANSI paths.
				if(bResult)
				{
					char[] c = new char[iBuffSize];
					for(int i=0; i<iBuffSize;i++)
					{
						c[i] = Convert.ToChar(buff[i]);
					}
					m_sRemoteDirectory = new String(c);
				}
				else
				{
					m_sRemoteDirectory = "";
					int iLastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
					if(DescribeStatus(iLastError))
					{
						throw new System.Exception(m_sLastError);
					}
				}

				return m_sRemoteDirectory;
			}	
			set
			{
				if(m_bConnected)
				{
					// Setting the same directory again does nothing: no server command and no
					// event.
					if(m_sRemoteDirectory == value)return;

					string sNewDir = value;
					if(sNewDir.Length==0)sNewDir = m_sLoginRoot;

					RaiseInternalMessage("CD " + sNewDir);
					bool bResult = FtpSetCurrentDirectoryA(m_iConnection, sNewDir);
					if(!bResult)
					{
						int iLastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
						DescribeStatus(iLastError);
						throw new System.Exception(m_sLastError);
					}
					else
					{
						DescribeStatus(0);
						// After a successful change, the directory is read back from the server so
						// the stored value and the event carry the server's form of the path, not
						// the value passed in.
						m_sRemoteDirectory = this.CD;
						if(RemoteDirectoryChangedEventHandlerList != null)
							RemoteDirectoryChangedEventHandlerList(this, new DirectoryChangedEventArgs(m_sRemoteDirectory));
					}
				}
				else
				{
					throw new System.Exception("Not connected.");
				}
			}
		}
		#endregion
		
		#region BackgroundTransfer
		/// <summary>
		/// Determines whether the Ftp connection will operate in full background transfer mode.
		/// </summary>
		[Description("Gets or sets whether file transfers are performed in the background (Full Version only).")]
		public bool BackgroundTransfer
		{
			get
			{
				return m_bBackgroundTransfer;
			}
			set
			{
				m_bBackgroundTransfer = value;
			}
		}

		/// <summary>
		/// Used internally by the VS designer
		/// </summary>
		[Description("Design-time Support")]
		[BrowsableAttribute(false)]
		public void ResetBackgroundTransfer()
		{
			m_bBackgroundTransfer = true;
		}

		/// <summary>
		/// Used internally by the VS designer
		/// </summary>
		[BrowsableAttribute(false)]
		[Description("Design-time Support")]
		public bool ShouldSerializeBackgroundTransfer()
		{
			return !m_bBackgroundTransfer;
		}
		#endregion
		
		#region ConnectTimeOutMS
		/// <summary>
		/// Gets or sets a time out in MS for connecting to a server.
		/// </summary>
		[Description("Gets or sets a time out in milliseconds to use for connecting to a server - setting to 0 or Timeout.Infinite means 'no timeout' (Full Version only).")]
		[DefaultValue(0)]
		public int ConnectTimeOutMS
		{
			get
			{
				return m_iConnectTimeOutMS;
			}
			set
			{
				// Values below -1 (Timeout.Infinite) are rejected. Zero and -1 both mean no
				// timeout.
				if(value < Timeout.Infinite)
					throw new ArgumentException("Timeout must be at least Timeout.Infinite or 0ms", "value");

				m_iConnectTimeOutMS = value;
			}
		}
		#endregion

		#region InternalMessages
		/// <summary>
		/// Determines whether the component should raise status messages as well as server response messages through the ServerResponse event.
		/// </summary>
		[DefaultValue(true)]
		[Description("Gets or sets whether the component should raise internal status messages as well as server response messages through the ServerResponse Event.")]
		public bool InternalMessages
		{
			get
			{
				return m_bInternalMessages;
			}
			set
			{
				m_bInternalMessages = value;
			}
		}
		#endregion

		#region IsConnected
		/// <summary>
		/// Gets whether a connection is active (read only).
		/// </summary>
		[BrowsableAttribute(false)]
		[Description("Gets whether there is an active connection to a server (read only).")]
		public bool IsConnected
		{
			get
			{
				return m_bConnected;
			}
		}
		#endregion

		#region IsFullVersion
		/// <summary>
		/// Gets whether the component is in full mode (other component versions return false);
		/// </summary>
		[BrowsableAttribute(false)]
		[Description("Gets whether the component is activated to operate in full background transfer mode (read only).")]
		public bool IsFullVersion
		{
			get
			{
				return true;
			}
		}
		#endregion

		#region LCD
		/// <summary>
		/// Gets or sets the current directory on the local machine.
		/// </summary>
		[BrowsableAttribute(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Description("Gets or sets the default local directory for local files.")]
		public string LCD
		{
			get
			{
				return m_sLocalDirectory;
			}
			set
			{
				value = value.Trim();
				// An empty or whitespace-only value is ignored. Otherwise a trailing separator is
				// added, so "C:\temp" and "C:\temp\" count as the same directory and raise no
				// event.
				if(value.Length == 0)return;

				string sTest = value.Substring(value.Length-1, 1);
				if(sTest!=Path.DirectorySeparatorChar.ToString())value = value + Path.DirectorySeparatorChar;
				if (value != m_sLocalDirectory)
				{
					if (Directory.Exists(value))
					{
						m_sLocalDirectory = value;	
						RaiseInternalMessage("LCD " + m_sLocalDirectory);		
						if(LocalDirectoryChangedEventHandlerList != null)
							LocalDirectoryChangedEventHandlerList(this, new DirectoryChangedEventArgs(m_sLocalDirectory));
					}
					else
					{
						throw new System.Exception("Invalid local directory specified to LCD.");
					}
				}
			}
		}
		#endregion

		#region Port
		/// <summary>
		/// Gets or sets the port to use for connecting to the Ftp server.
		/// </summary>
		[BrowsableAttribute(true)]
		[DefaultValue(21)]
		[Description("Gets or sets the port number.")]
		public int Port
		{
			get
			{
				return m_iPort;
			}
			set
			{
				// Changing a connection setting while connected closes the session first, and
				// errors from closing are ignored. The new value applies only at the next Connect.
				if(m_iPort == value)return;
				if(value < 1)throw new ArgumentException("Port cannot be less than 1.");
				if(m_bConnected)
				{
					try
					{
						Disconnect();
					}
					catch
					{
					}
				}
				m_iPort = value;
			}				
		}
		#endregion

		#region Server

		/// <summary>
		/// Gets or sets the server to use for connecting to
		/// </summary>
		[BrowsableAttribute(true)]
		[Description("Gets or sets the server name.")]
		public string Server
		{
			get
			{
				return m_sServer;
			}
			set
			{
				if(m_sServer==value)return;
				if(m_bConnected)
				{
					try
					{
						Disconnect();
					}
					catch
					{
					}
				}
				m_sServer = value;
			}				
		}

		#endregion

		#region Username / Password
		/// <summary>
		/// Gets or sets the username to use for connecting to the server.
		/// </summary>
		[BrowsableAttribute(true)]
		[Description("Gets or sets the user name to be used for the connection.")]
		[DefaultValue("ftp")]
		public string Username
		{
			get
			{
				return m_sUserID;
			}
			set
			{
				if(m_sUserID==value)return;
				if(m_bConnected)
				{
					try
					{
						Disconnect();
					}
					catch
					{
					}
				}
				m_sUserID = value;
			}				
		}

		
		/// <summary>
		/// Gets or sets the password to use for connecting to the server.
		/// </summary>
		[BrowsableAttribute(true)]
		[DefaultValue("ftp")]
		[Description("Gets or sets the password for the specified user.")]
		public string Password
		{
			get
			{
				return m_sPassword;
			}
			set
			{
				if(m_sPassword==value)return;
				if(m_bConnected)
				{
					try
					{
						Disconnect();
					}
					catch
					{
					}
				}
				m_sPassword = value;
			}				
		}

		#endregion

		#region Passive
		/// <summary>
		/// Gets or sets whether the connection is passive.
		/// </summary>
		[BrowsableAttribute(true)]
		[DefaultValue("ftp")]
		[Description("Gets or sets whether the connection is passive.")]
		public bool Passive
		{
			get
			{
				return m_bPassive;
			}
			set
			{
				if(m_bPassive==value)return;
				if(m_bConnected)
				{
					try
					{
						Disconnect();
					}
					catch
					{
					}
				}
				m_bPassive = value;			
			}				
		}
		#endregion

		#region TransferMode
		/// <summary>
		/// Gets or sets the Ftp transfer mode used for transferring files to and from the server (default is TransferType.Binary).
		/// </summary>
		[DefaultValue(TransferType.Binary)]
		[Description("Gets or sets the transfer type to use for file transfers to and from a server.")]
		public TransferType TransferMode
		{
			get
			{
				return m_iTransferType;
			}
			set
			{
				m_iTransferType = value;
			}
		}
		#endregion

		#region Version
		/// <summary>
		/// Gets the version of the GallaVio.Ftp component
		/// </summary>
		[BrowsableAttribute(false)]
		[Description("Gets the component version number.")]
		public System.Version Version
		{
			get
			{
				System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
				return new System.Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart);
			}
		}
		#endregion

		#region Wildcard
		/// <summary>
		/// Gets or sets the wildcard to filter directory queries with (default is "*.*")
		/// </summary>
		[DefaultValue("*.*")]
		[Description("Gets or sets the wildcard to filter directory listings with.")]
		public string Wildcard
		{
			get
			{
				return m_sWildCard;
			}
			set
			{
				if (value.Length == 0)
				{
					value = "*.*";
				}
				m_sWildCard = value;
			}
		}
		#endregion

		#endregion
		
		#region Public Methods

		#region About
		/// <summary>
		/// Displays copyright information for the component
		/// </summary>
		[Description("Displays copyright and version information for the component.")]
		public void About()
		{
			GallaVio.Library.frmAbout f = new GallaVio.Library.frmAbout("Ftp.net");
			f.ShowDialog();
		}
		#endregion

		#region Connect Methods

		#region Connect

		/// <summary>
		/// Connects to an Ftp server
		/// </summary>
		/// <param name="server">The Server name or URI</param>
		/// <param name="user">The username to logon as</param>
		/// <param name="password">The password for the user</param>
		[Description("Opens a Ftp session with a server.")]
		public void Connect(
			[Description("The server to connect to.")] string server, 
			[Description("The username for the server.")] string user, 
			[Description("The password for the user.")] string password)
		{
			// server connection
			Connect(server, user, password, 21, false);
		}

		/// <summary>
		/// Connects to an Ftp server
		/// </summary>
		/// <param name="server">The Server name or URI</param>
		/// <param name="user">The username to logon as</param>
		/// <param name="password">The password for the user</param>
		/// <param name="port">The port to connect to</param>
		[Description("Opens a Ftp session with a server.")]
		public void Connect(
			[Description("The server to connect to.")] string server, 
			[Description("The username for the server.")] string user, 
			[Description("The password for the user.")] string password, 
			[Description("The port to connect to (default is 21).")]  int port)
		{
			// server connection
			Connect(server, user, password, port, false);
		}
		
		
		/// <summary>
		/// Connects to an Ftp server
		/// </summary>
		/// <param name="server">The Server name or URI</param>
		/// <param name="user">The username to logon as</param>
		/// <param name="password">The password for the user</param>
		/// <param name="port">The port to connect to</param>
		/// <param name="isPassive">Whether the connection is passive</param>
		[Description("Opens a Ftp session with a server.")]
		public void Connect(
			[Description("The server to connect to.")] string server, 
			[Description("The username for the server.")] string user, 
			[Description("The password for the user.")] string password, 
			[Description("The port to connect to (default is 21).")]  int port, 
			[Description("Whether the connection is passive.")]  bool isPassive)
		{
			// server connection
			m_sServer = server;
			// A port of 0 (INTERNET_INVALID_PORT_NUMBER) is treated as the standard port 21.
			if(port == INTERNET_INVALID_PORT_NUMBER)
				m_iPort = 21;
			else
				m_iPort = port;
			m_sUserID = user;
			m_sPassword = password;
			m_bPassive = isPassive;
            
			Connect();
		}

		/// <summary>
		/// Connects to an Ftp server using connection properties.
		/// </summary>
		[Description("Opens a Ftp session with a server using connection properties.")]
		public void Connect()
		{
			// disconnect
			Disconnect();

			// open internet handle
			m_iInternet = InternetOpenA(m_sUserAgent, INTERNET_OPEN_TYPE_PRECONFIG, "", "", INTERNET_FLAG_NO_CACHE_WRITE);

			// check null
			if (m_iInternet == 0)
			{
				DescribeStatus(Marshal.GetLastWin32Error());
				throw new System.Exception(m_sLastError);
			}

			// check no server - OPEN connect doesnt have a default server
			if (m_sServer.Length == 0)
			{
				throw new System.Exception("No server specified");
			}

			// flags
			int iFlags;
			if(m_bPassive)
			{
				iFlags = INTERNET_FLAG_PASSIVE;
			}
			else
			{
				iFlags = 0;
			}

			// connect
			RaiseInternalMessage("Connecting to " + m_sServer + ":" + m_iPort.ToString() + "...");

			Connection con = new Connection(m_iInternet, m_sServer, m_iPort, m_sUserID, m_sPassword, iFlags);
			// Only a positive timeout uses a worker thread. Zero and Timeout.Infinite (-1) both
			// connect synchronously with no limit.
			if(this.m_iConnectTimeOutMS > 0)
			{
				Thread t = new Thread(new ThreadStart(con.Connect));
				int iTimeStarted = Environment.TickCount;
				int iTimeExpires = iTimeStarted;
				t.Start();
				// This polls the tick count until the worker stops or the deadline passes. For
				// example, starting at 1000 with a 5000 ms timeout, it gives up once TickCount
				// reaches 6000.
				do
				{
					iTimeExpires = Environment.TickCount;
				}while(iTimeExpires < (iTimeStarted + m_iConnectTimeOutMS) && t.ThreadState != ThreadState.Stopped);

				// time out?
				if(iTimeExpires >= (iTimeStarted + m_iConnectTimeOutMS))
				{
					// On expiry the worker is aborted and the failure is reported as 12002
					// (request timed out). Any handle the worker might still obtain is never
					// stored.
					t.Abort();
					DescribeStatus(12002);
					throw new System.Exception(m_sLastError);
				}
			}
			else
			{
				// no timeout
				con.Connect();
			}

			// get handle
			if(con == null)
				m_iConnection = 0;
			else
				m_iConnection = con.ConnectionHandle;

			// check null
			if (m_iConnection == 0)
			{
				// The flag is cleared before Disconnect, so no QUIT is sent on a failed login;
				// Disconnect still closes the internet handle opened above. The error is
				// described after it, because Disconnect clears m_sLastError.
				m_bConnected = false;
				Disconnect();
				DescribeStatus(con.LastError);
				throw new System.Exception(m_sLastError);
			}
			else
			{
				m_bConnected = true;
				DescribeStatus(0);
				RaiseInternalMessage("Connected to " + m_sServer + ":" + m_iPort.ToString());

				// workaround for cefiro/STYX Ftp servers which use odd login root
				this.m_sLoginRoot = this.CD;
				
				// raise events
				if(ConnectionStateEventHandlerList != null)
					ConnectionStateEventHandlerList(this, new ConnectionStateEventArgs(ConnectionStatus.Connected));
				if(RemoteDirectoryChangedEventHandlerList != null)
					RemoteDirectoryChangedEventHandlerList(this, new DirectoryChangedEventArgs(m_sRemoteDirectory));
			}
		}

		/// <summary>
		/// Re-opens a timed out Ftp session
		/// </summary>
		[Description("Re-opens a timed-out session.")]
		public void Reconnect()
		{
			// if it was never connected throw an exception; a dropped session keeps its handles
			if (!this.m_bConnected && m_iConnection == 0) 
			{
				throw new System.Exception("Cannot reconnect when there was no connection");
			}

			// close handles if open
			if (m_iConnection!=0) InternetCloseHandle(m_iConnection);
			if (m_iInternet!=0) InternetCloseHandle(m_iInternet);

			// reset handles
			m_bConnected = false;
			m_iConnection = 0;
			m_iInternet = 0;

			// reconnect and go to old directory
			string sRemoteDir = this.m_sRemoteDirectory;
			Connect(m_sServer, m_sUserID, m_sPassword, m_iPort, m_bPassive);
			CD = sRemoteDir;
			if(LocalDirectoryChangedEventHandlerList != null)
				LocalDirectoryChangedEventHandlerList(this, new DirectoryChangedEventArgs(this.m_sLocalDirectory));
		}
		#endregion

		#endregion

		#region Disconnect

		/// <summary>
		/// Disconnects from an Ftp server
		/// </summary>
		[Description("Closes an open Ftp session.")]
		public void Disconnect()
		{
			// handles left by a dropped session or a failed connect are closed too
			if(!m_bConnected && m_iInternet == 0)
				return;

			RaiseInternalMessage("Disconnecting");
			
			try
			{
				this.SendCommand("QUIT");
			}
			catch
			{
			}

			// reset 
			m_bConnected = false;

			// cleanup
			if (m_iConnection!=0) InternetCloseHandle(m_iConnection);
			if (m_iInternet!=0) InternetCloseHandle(m_iInternet);

			if(ConnectionStateEventHandlerList != null)
				ConnectionStateEventHandlerList(this, new ConnectionStateEventArgs(ConnectionStatus.NotConnected));
			
			// zero handles
			m_iConnection = 0;			
			m_iInternet = 0;
		}
		#endregion

		#region MKDir

		/// <summary>
		/// Creates a remote directory on the Ftp server.
		/// </summary>
		/// <param name="remoteDir">The name of the directory to create</param>
		[Description("Creates a directory on the Ftp server.")]
		public void MkDir(
			[Description("The remote directory to create.")] string remoteDir
			)
		{

			if (m_bConnected)
			{
				RaiseInternalMessage("MKDIR " + remoteDir);
				// make the directory
				if (FtpCreateDirectoryA(m_iConnection, remoteDir))
				{
					DescribeStatus(Marshal.GetLastWin32Error());
				}
				else
				{
					DescribeStatus(Marshal.GetLastWin32Error());
					throw new System.Exception(m_sLastError);
				}
			}
			else
			{
				throw new System.Exception("Not connected.");
			}
		}
		#endregion

		#region RmDir

		/// <summary>
		/// Deletes a remote directory on the Ftp server.
		/// </summary>
		/// <param name="remoteDir">The name of the directory to delete</param>
		[Description("Removes a directory from the server.")]
		public void RmDir(
			[Description("The remote directory to remove.")] string remoteDir
			)
		{

			if (m_bConnected)
			{
				RaiseInternalMessage("RMDIR " + remoteDir);
				// remove the directory
				if (FtpRemoveDirectoryA(m_iConnection, remoteDir))
				{
					DescribeStatus(Marshal.GetLastWin32Error());
				}
				else
				{
					DescribeStatus(Marshal.GetLastWin32Error());
					throw new System.Exception(m_sLastError);
				}
			}
			else
			{
				throw new System.Exception("Not connected.");
			}
		}
		#endregion

		#region Rename

		/// <summary>
		/// Renames a file on the Ftp server.
		/// </summary>
		[Description("Renames a file on the server.")]
		public void Rename(
			[Description("The current filename.")] string oldFileName,
			[Description("The new file name.")] string newFileName
			)
		{
			// check we are connected
			if (m_bConnected)
			{
				RaiseInternalMessage("REN " + oldFileName + " " + newFileName);
				// rename the file
				if (FtpRenameFileA(m_iConnection, oldFileName, newFileName))
				{
					DescribeStatus(Marshal.GetLastWin32Error());
				}
				else
				{
					DescribeStatus(Marshal.GetLastWin32Error());
					throw new System.Exception(m_sLastError);
				}
			}
			else
			{
				throw new System.Exception("Not connected.");
			}
		}
		#endregion

		#region Delete

		/// <summary>
		/// Deletes a file from the Ftp server.
		/// </summary>
		/// <param name="remoteFile">The file to delete</param>
		[Description("Deletes a file from the server.")]
		public void Delete(
			[Description("The file to delete from the server.")] string remoteFile
			)
		{
			if (m_bConnected)
			{
				RaiseInternalMessage("DEL " + remoteFile);
				// delete the file
				if (FtpDeleteFileA(m_iConnection, remoteFile))
				{
					DescribeStatus(Marshal.GetLastWin32Error());
				}
				else
				{
					DescribeStatus(Marshal.GetLastWin32Error());
					throw new System.Exception(m_sLastError);
				}
			}
			else
			{
				throw new System.Exception("Not connected.");
			}
		}

		#endregion

		#region SendCommand

		/// <summary>
		/// Sends a command to the Ftp server
		/// </summary>
		/// <param name="command">The command string</param>
		[Description("Sends a text command to the Ftp server.")]
		public void SendCommand(
			[Description("The command to send to the server.")] string command
			)
		{
			if (m_bConnected)
			{
				RaiseInternalMessage(command);

				// send command to server
				if (FtpCommandA(m_iConnection, false, FTP_TRANSFER_TYPE_ASCII, command, 0, 0))
				{
					DescribeStatus(Marshal.GetLastWin32Error());
				}
				else
				{
					DescribeStatus(Marshal.GetLastWin32Error());
					throw new System.Exception(m_sLastError);
				}
				// check for quit
				if (string.Compare(command, "quit", true)==0) m_bConnected = false;
			}
			else
			{
				throw new System.Exception("Not connected.");
			}
		}

		#endregion

		#region GetFile

		#region GetFile(remoteFile)
		/// <summary>
		/// Downloads a file from the Ftp server.
		/// </summary>
		/// <param name="remoteFile">The remote file to download</param>
		[Description("Downloads a file from the server.")]
		public void GetFile(
			[Description("The remote file to download.")] string remoteFile
			)
		{
			GetFile(remoteFile, "", "");
		}
		#endregion

		#region GetFile(remoteFile, localDir)
		/// <summary>
		/// Downloads a file from the Ftp server.
		/// </summary>
		/// <param name="remoteFile">The remote file to download</param>
		/// <param name="localDir">The local directory to download to</param>
		/// 
		[Description("Downloads a file from the server.")]
		public void GetFile(
			[Description("The remote file to download.")] string remoteFile, 
			[Description("(Optional) The local directory to download to - default is the current local diretory set by LCD")] string localDir)
		{
			GetFile(remoteFile, localDir, "");
		}
		#endregion
	
		#region GetFile(remoteFile, localStream)
		/// <summary>
		/// Downloads a file from the Ftp server.
		/// </summary>
		/// <param name="remoteFile">The remote file to download</param>
		/// <param name="localStream">The local stream to save to file to</param>
		/// 
		[Description("Downloads a file from the server to a stream.")]
		public void GetFile(
			[Description("The remote file to download.")] string remoteFile, 
			[Description("The local stream to save the file to.")] Stream localStream)
		{

			// check active connection
			if (!m_bConnected)
			{
				throw new System.Exception("Not connected.");
			}
			
			// handle and set remote directory if necessary
			string sRemoteDir, sRemoteFile;
			// Only the first separator splits the path: a backslash is looked for first, then a
			// forward slash. "pub/a.txt" changes the remote directory to "pub" and fetches
			// "a.txt". "/a.txt" fetches "a.txt" with no directory change. "a/b/c" changes to "a"
			// and asks for "b/c".
			int iSlashPos = remoteFile.IndexOf("\\");
			if (iSlashPos == -1) iSlashPos = remoteFile.IndexOf("/");
			if (iSlashPos > 0)
			{
				// there is a remote directory
				sRemoteDir = remoteFile.Substring(0, iSlashPos);
				sRemoteFile = remoteFile.Substring(iSlashPos+1, remoteFile.Length-iSlashPos-1);
			}
			else
			{
				sRemoteDir = "";
				if (iSlashPos == 0)
				{
					sRemoteFile = remoteFile.Substring(1);
				}
				else
				{
					sRemoteFile = remoteFile;
				}
				
			}

			// set remote directory if required
			if (sRemoteDir.Length > 0)
			{
				CD = sRemoteDir; 
			}

			// get remote filesize
			long iSize; 
			// The size is only used for progress events. If the lookup fails, it is reported as 0
			// and the download still goes ahead.
			try 
			{
				iSize = this.GetFileSize(sRemoteFile);
			}
			catch 
			{
				iSize = 0;
			}

			// send starting event
			if(this.TransferStartingEventHandlerList != null)
			{
				TransferStartingEventArgs args =  new TransferStartingEventArgs(sRemoteFile, "[Stream]", true, iSize);
				TransferStartingEventHandlerList(this, args);
				if(args.Cancel)
				{
					if(this.TransferCancellingEventHandlerList != null)
						TransferCancellingEventHandlerList(this, new TransferEventArgs(sRemoteFile, "[Stream]", true));

					return;
				}
			}

			// get file
			if(this.IsFullVersion)
			{
				// set up background transfer
				bool bError = false;
				int iBytesTransferred = 0;
				int iBytesRead = 0;
				byte[] buff = new byte[m_iBytesBuff];

				// TransferType values equal the WinINet transfer flags (Ascii = 1, Binary = 2), so
				// the enum can be cast straight into the flags. INTERNET_FLAG_RELOAD forces a
				// fresh read from the server instead of the cache.
				int iHandle = FtpOpenFileA(this.m_iConnection, sRemoteFile, GENERIC_READ, (uint)this.m_iTransferType | INTERNET_FLAG_RELOAD, 0);
				if (iHandle==0) 
				{
					throw new System.Exception("Could not open remote file " + sRemoteFile);
				}
				// loop
				TransferProgressEventArgs t = new TransferProgressEventArgs(sRemoteFile, "[Stream]", true, iSize, 0);
				// Reads stop after the first short read, meaning fewer than 4096 bytes returned,
				// or when a progress handler sets Cancel. A file of exactly 8192 bytes ends with
				// an extra read of 0 bytes.
				do
				{					
					if (!InternetReadFile(iHandle, buff, m_iBytesBuff, ref iBytesRead))
					{
						// Error
						bError = true; 
						DescribeStatus(Marshal.GetLastWin32Error());
						break;
					}

					// Bytes are written to the caller's stream as they arrive. A cancelled or
					// failed download therefore leaves the partial data in that stream, which this
					// method never closes.
					iBytesTransferred=iBytesTransferred+iBytesRead;
					// write
					localStream.Write(buff, 0, iBytesRead);
					
					// send a progress event
					if(this.TransferProgressEventHandlerList != null)
					{
						t.TransferredBytes = iBytesTransferred;
						this.TransferProgressEventHandlerList(this, t);
						if(t.Cancel)
						{
							if(this.TransferCancellingEventHandlerList != null)
								TransferCancellingEventHandlerList(this, new TransferEventArgs(sRemoteFile, "[Stream]", true));
						}
					}

				} while (iBytesRead == m_iBytesBuff && !t.Cancel);
						
				// close handle
				InternetCloseHandle(iHandle);
						
				// clean up if we cancelled
				if (t.Cancel || bError == true)
				{
					try
					{
						// After a cancel or a read error, the message loop is pumped so that
						// pending UI work can run before the completion event or the error.
						for(int i=1; i<10000; i++)Application.DoEvents();
					}
					catch
					{
					}
				}

				// a read error is reported, with no completion event
				if (bError)
					throw new System.Exception(m_sLastError);
			}

			DescribeStatus(Marshal.GetLastWin32Error());
			// download terminated nicely
			if(TransferCompleteEventHandlerList != null)
				TransferCompleteEventHandlerList(this, new TransferEventArgs(sRemoteFile, "[Stream]", true));
		}
		#endregion

		#region GetFile(remoteFile, localDir, localFileName)
		[Description("Downloads a file from the server.")]
		public void GetFile(
			[Description("The remote file to download.")] string remoteFile, 
			[Description("(Optional) The local directory to download to - default is the current local diretory set by LCD")] string localDir, 
			[Description("(Optional)The local filename to use - default is the remote filename.")] string localFileName)
		{

			// Get Ftp file
			string sRemoteDir, sRemoteFile, sLocalFile;
			// An empty localDir means the directory set by LCD. localFileName, when given, is
			// joined with a backslash without checking whether localDir already ends in one.
			string sLocalDir = localDir;

			// check active connection
			if (!m_bConnected)
			{
				throw new System.Exception("Not connected.");
			}
				
			// check remote file
			if (remoteFile.Length == 0)
			{
				throw new System.Exception("No Remote File specified");
			}

			// handle and set remote directory if necessary
			int iSlashPos = remoteFile.IndexOf("\\");
			if (iSlashPos == -1) iSlashPos = remoteFile.IndexOf("/");
			if (iSlashPos > 0)
			{
				// there is a remote directory
				sRemoteDir = remoteFile.Substring(0, iSlashPos);
				sRemoteFile = remoteFile.Substring(iSlashPos+1, remoteFile.Length-iSlashPos-1);
			}
			else
			{
				sRemoteDir = "";
				if (iSlashPos == 0)
				{
					sRemoteFile = remoteFile.Substring(1);
				}
				else
				{
					sRemoteFile = remoteFile;
				}
				
			}

			// set remote directory if required
			if (sRemoteDir.Length > 0)
			{
				CD = sRemoteDir; 
			}

			// determine local destination
			if (sLocalDir.Length == 0)
			{
				sLocalDir = m_sLocalDirectory;
			}

			// build full local filename
			if (localFileName.Length > 0)
			{
				sLocalFile = sLocalDir + @"\" + localFileName;
			}
			else
			{
				if (!sLocalDir.EndsWith(@"\"))
				{
					sLocalFile = sLocalDir + @"\" + sRemoteFile;
				}
				else
				{		
					sLocalFile = sLocalDir + sRemoteFile;
				}
			}
			
			// get remote filesize
			long iSize; 
			try 
			{
				iSize = this.GetFileSize(sRemoteFile);
			}
			catch 
			{
				iSize = 0;
			}

			// send info message to user
			RaiseInternalMessage("GET " + sRemoteFile + " " + sLocalFile);

			// With background transfer off, WinINet copies the whole file in a single call, so no
			// progress events are raised. With it on, the transfer goes through the stream
			// overload, which raises TransferStarting and TransferProgress itself.
			if (this.m_bBackgroundTransfer == false)
			{
				// send starting event
				if(this.TransferStartingEventHandlerList != null)
				{
					TransferStartingEventArgs args =  new TransferStartingEventArgs(sRemoteFile, sLocalFile, true, iSize);
					TransferStartingEventHandlerList(this, args);
					if(args.Cancel)
					{
						if(this.TransferCancellingEventHandlerList != null)
							TransferCancellingEventHandlerList(this, new TransferEventArgs(sRemoteFile, sLocalFile, true));

						return;
					}
				}

				// use normal Ftp transfer
				if (FtpGetFileA(m_iConnection, sRemoteFile, sLocalFile, false, GENERIC_READ, (int)m_iTransferType, 0))
				{
					DescribeStatus(Marshal.GetLastWin32Error());
					// download terminated nicely
					if(TransferCompleteEventHandlerList != null)
						TransferCompleteEventHandlerList(this, new TransferEventArgs(sRemoteFile, sLocalFile, true));
				}
				else
				{
					DescribeStatus(Marshal.GetLastWin32Error());
					throw new System.Exception(m_sLastError);
				}
			}
			else
			{
				// create a file stream
				FileStream fStream = null;
				try 
				{
					// FileMode.Create truncates any existing local file before the download
					// starts. The stream is closed in the finally block even if the transfer
					// throws.
					fStream = new FileStream(sLocalFile, FileMode.Create);
				}
				catch (System.Exception e) {throw new System.Exception(e.Message);}
				try
				{
					// call getfile stream
					this.GetFile(sRemoteFile, fStream);
				}
				catch (System.Exception e) {throw e;}
				finally
				{
					fStream.Close();
				}
			}

			// The timestamp is looked up again in the remote directory set above. Any failure
			// here is ignored, so the download still counts as successful.
			if(m_bAdjustLocalFileTimes)
			{
				// adjust the timestamp of the local file to match the file on the server
				try
				{
					File.SetLastWriteTime(sLocalFile, GetWin32FileDateTime(GetWin32Data(sRemoteFile)));
				}
				catch
				{
				}
			}
		}
		#endregion
		
		#region GetFileHTTP(url)

		/// <summary>
		/// Gets a file using the HTTP protocol to the current directory on the local machine
		/// </summary>
		/// <param name="url"></param>
		[Description("Downloads a file from a URL via HTTP.")]
		public void GetFileHttp(
			[Description("The url to download.")] 
			string url)
		{
			this.GetFileHttp(url, "", "");
		}
		#endregion

		#region GetFileHTTP(url, localDir)

		/// <summary>
		/// Gets a file using the HTTP protocol 
		/// </summary>
		/// <param name="url"></param>
		/// <param name="localDir"></param>
		[Description("Downloads a file from a URL via HTTP.")]
		public void GetFileHttp(
			[Description("The url to download.")] 
			string url, 
			[Description("The local directory to save the file in.")] 
			string localDir)
		{
			this.GetFileHttp(url, localDir, "");
		}
			
		#endregion
		
		#region GetFileHTTP(url, localDir, localFileName)

		/// <summary>
		///	Gets a file using the HTTP protocol
		/// </summary>
		/// <param name="url"></param>
		/// <param name="localDir"></param>
		[Description("Downloads a file from a URL via HTTP.")]
		public void GetFileHttp(
			[Description("The url to download.")] 
			string url, 
			[Description("The local directory to save the file in.")] 
			string localDir, 
			[Description("The local filename to use.")] 
			string localFileName)
		{

			// check url to reqest
			if (url.Length == 0)
			{
				throw new System.Exception("No url specified to download from");
			}

			// determine local destination
			string destination = "";
			if (localDir.Length > 0)
			{
				destination = localDir;
			}
			else
			{
				destination = m_sLocalDirectory; 
			}

			// ensure we have a trailing slash	
			string sLastChar = destination.Substring(destination.Length-1);
			
			if (sLastChar.CompareTo("\\") != 0)
			{
				destination = destination + @"\";
			}

			// build local file spec
			if (localFileName.Length > 0)
			{
				destination += localFileName;
			}
			else
			{
				int iPos = url.LastIndexOf("/");
				if (iPos == 0) iPos = url.LastIndexOf("\\");

				if (iPos > 0)
				{
					destination += url.Substring(iPos+1);
				}
				else
				{
					destination += url;
				}
			}

			RaiseInternalMessage("HTTPGET " + url + " " + destination );

			// send starting event
			if(this.TransferStartingEventHandlerList != null)
			{
				TransferStartingEventArgs args =  new TransferStartingEventArgs(url, destination , true, 0);
				TransferStartingEventHandlerList(this, args);
				if(args.Cancel)
				{
					return;
				}
			}

			// download file
			try
			{
				// prepare cxn
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
				HttpWebResponse resp = (HttpWebResponse)req.GetResponse();

				// Open Streams: bytes are copied as they come, so binary files stay intact
				Stream reader = resp.GetResponseStream();
				FileStream writer = new FileStream(destination, FileMode.Create);

				byte[] buff = new byte[m_iBytesBuff];

				// Transfer loop
				int iBytesRead = reader.Read(buff, 0, m_iBytesBuff);
				long iBytesTransferred = 0;
				TransferProgressEventArgs t = new TransferProgressEventArgs(url, destination , true, resp.ContentLength, 0);
				// Cancel is read from the shared args object on each pass, so a progress handler
				// can stop the loop. The partly written file is then deleted below.
				while(iBytesRead > 0 && !t.Cancel)
				{
					iBytesTransferred+=iBytesRead;

					// progress event
					if(this.TransferProgressEventHandlerList != null)
					{
						t.TransferredBytes = iBytesTransferred;
						this.TransferProgressEventHandlerList(this, t);
					}

					writer.Write(buff, 0, iBytesRead);
					iBytesRead = reader.Read(buff, 0, m_iBytesBuff);
				}
			
				// Close streams
				reader.Close();
				writer.Close();
				
				// check whether cancelled
				if(t.Cancel)
				{
					if(this.TransferCancellingEventHandlerList != null)
						TransferCancellingEventHandlerList(this, new TransferEventArgs(url, destination , true));
					if(System.IO.File.Exists(destination))
					{
						System.IO.File.Delete(destination);
					}
				}
				else
				{
					// download terminated nicely
					if(TransferCompleteEventHandlerList != null)
						TransferCompleteEventHandlerList(this, new TransferEventArgs(url, destination , true));
				}
			}
			catch (System.Exception e) {throw new System.Exception(e.Message);}
		}
		#endregion

		#endregion

		#region PutFile
		#region PutFile(localFile)
		/// <summary>
		/// Puts the specified file onto the Ftp server into the current directory
		/// </summary>
		[Description("Uploads a file to the server.")]
		public void PutFile(
			[Description("The local file to upload.")] string localFile)
		{
			PutFile(localFile, "", "");
		}
		#endregion
		#region PutFile(localFile, remoteDir)
		/// <summary>
		/// Puts the specified file onto the Ftp server into the specified directory
		/// </summary>
		[Description("Uploads a file to the server.")]
		public void PutFile(
			[Description("The local file to upload.")] string localFile, 
			[Description("(Optional) The remote directory to put the file in - default is the current directory set by CD.")] string remoteDir)
		{
			PutFile(localFile, remoteDir, "");
		}
		#endregion
		#region PutFile(localStream, remoteFileName)

		/// <summary>
		/// Puts a stream on the Ftp server.
		/// </summary>
		/// <param name="localStream">The local stream to upload</param>
		/// <param name="remoteFileName">The remote file name</param>
		[Description("Uploads the contents of a stream to the server.")]
		public void PutFile(
			[Description("The local stream to upload.")] Stream localStream,
			[Description("The remote file name.")] string remoteFileName)
		{
			// check active
			if (!m_bConnected)
			{
				throw new System.Exception("Not connected.");
			}

			// check remote file name
			if (remoteFileName.Length == 0)
			{
				throw new System.Exception("No Remote File specified");
			}

			// get file size
			long iSize;
			try
			{
				iSize = localStream.Length;
				// The stream is rewound only when it supports seeking. If Length throws, the
				// reported size falls back to 0 and the upload still proceeds.
				if(localStream.CanSeek)
					localStream.Position = 0;
			}
			catch
			{
				iSize = 0;
			}

			// send starting event
			if(this.TransferStartingEventHandlerList != null)
			{
				TransferStartingEventArgs args =  new TransferStartingEventArgs(remoteFileName, "[Stream]", false, iSize);
				TransferStartingEventHandlerList(this, args);
				if(args.Cancel)
				{
					if(this.TransferCancellingEventHandlerList != null)
						TransferCancellingEventHandlerList(this, new TransferEventArgs(remoteFileName, "[Stream]", false));

					return;
				}
			}

			// "stream" the file using background transfer
			int totalBytesTransferred = 0; 
			int bytesRead = 0; 
			int bytesTransferred = 0; 
			byte[] buff = new byte[m_iBytesBuff];

			int iHandle = FtpOpenFileA(m_iConnection, remoteFileName, GENERIC_WRITE, (uint)this.m_iTransferType, 0);
                
			// check null
			if (iHandle == 0)
			{
				throw new System.Exception("Could not open remote file " + remoteFileName);
			}
                
			TransferProgressEventArgs t = new TransferProgressEventArgs(remoteFileName, "[Stream]", false, iSize, 0);
                
			// Each pass sends up to 4096 bytes. The loop ends after the first short read, so a
			// 10000-byte stream goes as 4096 + 4096 + 1808 bytes.
			do
			{
				bytesRead = localStream.Read(buff, 0, m_iBytesBuff);
					
				// Transfer the file; a failed write is reported, with no completion event
				if (!InternetWriteFile(iHandle, buff, bytesRead, ref bytesTransferred))
				{
					DescribeStatus(Marshal.GetLastWin32Error());
					InternetCloseHandle(iHandle);
					throw new System.Exception(m_sLastError);
				}
					
				// Tally bytes transferred
				totalBytesTransferred += bytesTransferred;
                
				// send a progress event
				if(this.TransferProgressEventHandlerList != null)
				{
					t.TransferredBytes = totalBytesTransferred;
					this.TransferProgressEventHandlerList(this, t);
					if(t.Cancel)
					{
						if(this.TransferCancellingEventHandlerList != null)
							TransferCancellingEventHandlerList(this, new TransferEventArgs(remoteFileName, "[Stream]", false));
					}
				}
			
			} while (bytesRead == m_iBytesBuff && !t.Cancel);
                
			InternetCloseHandle(iHandle);

			// On cancel, the partial remote file is deleted. A failure to delete it is ignored.
			if(t.Cancel)
			{
				// delete the file
				try
				{
					this.Delete(remoteFileName);
				}
			    catch 
				{
				}
			}                
                
			DescribeStatus(Marshal.GetLastWin32Error());

			// upload terminated nicely
			if(TransferCompleteEventHandlerList != null)
				TransferCompleteEventHandlerList(this, new TransferEventArgs(remoteFileName, "[Stream]", false));
		}
		#endregion
		#region PutFile(localFile, remoteDir, remoteFileName)		
		/// <summary>
		/// Puts the specified file onto the Ftp server into the specified directory
		/// </summary>
		/// <param name="localFile">The name of the file to put</param>
		/// <param name="remoteDir">The remote directory to put the file in - blank means current directory</param>
		/// <param name="remoteFileName">The name of the file on the remote server</param>
		[Description("Uploads a file to the server.")]
		public void PutFile(
			[Description("The local file to upload.")] string localFile, 
			[Description("(Optional) The remote directory to put the file in - default is the current directory set by CD.")] string remoteDir, 
			[Description("(Optional) The remote file name - default is the local file name.")] string remoteFileName)
		{
			// check active
			if (!m_bConnected)
			{
				throw new System.Exception("Not connected.");
			}
				
			// check file name
			if (localFile.Length == 0)
			{
				throw new System.Exception("No Local File specified");
			}

			// Determine full remote filename
			string sRemoteFile, sLocalFile;

			// Put Ftp file
			if (localFile.IndexOf(Path.DirectorySeparatorChar) == -1)
			{
				// default working directory
				if (!localFile.EndsWith(Path.DirectorySeparatorChar.ToString()))
				{
					sLocalFile = m_sLocalDirectory + Path.DirectorySeparatorChar + localFile;
				}
				else
				{
					sLocalFile = m_sLocalDirectory + localFile;
				}
			}
			else
			{
				// fully qualified directory
				sLocalFile = localFile;
			}
				


			if (remoteFileName.Length == 0)
			{
				sRemoteFile = Path.GetFileName(sLocalFile);
			}
			else
			{
				sRemoteFile = remoteFileName;
			}

			
			if (remoteDir.Length > 0)
			{
				// The remote separator follows remoteDir: a backslash after the first character
				// means a backslash join, otherwise '/'. For example, "pub" with "a.txt" gives
				// "pub/a.txt".
				if (remoteDir.IndexOf(@"\") > 0)
				{
					if (remoteDir.EndsWith(@"\"))
					{
						sRemoteFile = remoteDir + sRemoteFile;
					}
					else
					{
						sRemoteFile = remoteDir + @"\" + sRemoteFile;
					}
				}
				else
				{
					if (remoteDir.EndsWith("/"))
					{
						sRemoteFile = remoteDir + sRemoteFile;
					}
					else
					{
						sRemoteFile = remoteDir + "/" + sRemoteFile;
					}
				}
					
			}


			// FileInfo.Length throws if the local file does not exist, so a missing file fails
			// here, before any event is raised.
			FileInfo fi = new FileInfo(sLocalFile);
			long fileSize = fi.Length;
			RaiseInternalMessage("PUT " + sLocalFile + " " + sRemoteFile);

			if(this.m_bBackgroundTransfer == false)
			{
				// send starting event
				if(this.TransferStartingEventHandlerList != null)
				{
					TransferStartingEventArgs args =  new TransferStartingEventArgs(sRemoteFile, sLocalFile, false, fileSize);
					TransferStartingEventHandlerList(this, args);
					if(args.Cancel)
					{
						if(this.TransferCancellingEventHandlerList != null)
							TransferCancellingEventHandlerList(this, new TransferEventArgs(sRemoteFile, sLocalFile, false));

						return;
					}
				}
								
				// send a file using non-background transfer
				if (FtpPutFileA(m_iConnection, sLocalFile, sRemoteFile, (int)m_iTransferType, 0))
				{
					DescribeStatus(Marshal.GetLastWin32Error());
					// upload terminated nicely
					if(TransferCompleteEventHandlerList != null)
						TransferCompleteEventHandlerList(this, new TransferEventArgs(sRemoteFile, sLocalFile, false));
				}
				else
				{
					DescribeStatus(Marshal.GetLastWin32Error());
					throw new System.Exception(m_sLastError);
				}
			}
			else
			{
				// create a file stream
				FileStream fStream = null;
				try 
				{
					// FileMode.Open requires the file to exist. The stream is always closed in the
					// finally block, whatever happens in the nested upload.
					fStream = new FileStream(sLocalFile, FileMode.Open);
				}
				catch (System.Exception e) {throw new System.Exception(e.Message);}
				try
				{
					this.PutFile(fStream, sRemoteFile);
				}
				catch (System.Exception e) {throw e;}
				finally
				{
					fStream.Close();
				}
			}
		}
		#endregion
		#endregion

		#region LocalList

		/// <summary>
		/// Gets an ArrayList of ListItem objects representing the local directory
		/// </summary>
		/// <returns></returns>
		[Description("Returns an array of ListItem objects representing a listing of the current local directory.")]
		public ArrayList LocalList(
			[Description("The local directory to produce the listing for.")] string directory
			)
		{
			if(directory.Length>0)
				this.LCD = directory;

			return LocalList();
		}

		/// <summary>
		/// Gets an ArrayList of ListItem objects representing the local directory
		/// </summary>
		/// <returns></returns>
		[Description("Returns an array of ListItem objects representing a listing of the current local directory.")]
		public ArrayList LocalList()
		{
			// default list item
			ArrayList list = new ArrayList();

			// info
			RaiseInternalMessage("!DIR");

			// set up a directory info object
			DirectoryInfo di = new DirectoryInfo(m_sLocalDirectory);

			// enumerate
			foreach(FileSystemInfo o in di.GetFileSystemInfos())
			{
				try
				{
					DateTime creationTime = o.CreationTime;
				
					if(o is FileInfo)
					{
						FileInfo fd = (FileInfo)o;
						ListItem item = new ListItem(false, 
							m_sLocalDirectory, 
							ListItemType.File, 
							fd.Name, 
							fd.Length, 
							creationTime);
						list.Add(item);
					}
					else
					{
						DirectoryInfo folder = (DirectoryInfo)o;
						ListItem item = new ListItem(false, 
													 m_sLocalDirectory, 
													 ListItemType.Folder, 
													 folder.Name, 
													 0, 
													 creationTime);
						list.Add(item);
					}
				}
				catch
				{
				}
				Application.DoEvents();
			}
			return list;
		}


		#endregion

		#region List

		/// <summary>
		/// Gets an ArrayList of ListItem objects representing the specified remote directory
		/// </summary>
		/// <returns></returns>
		[Description("Returns an array of ListItem objects representing a listing of the specified remote directory.")]
		public ArrayList List(
			[Description("The remote directory to produce the listing for.")] string directory
			)
		{
			if(directory.Length>0)
				this.CD = directory;

			return List();
		}

		/// <summary>
		/// Gets an ArrayList of ListItem objects representing the current remote directory
		/// </summary>
		/// <returns></returns>
		[Description("Returns an array of ListItem objects representing a listing of the current remote directory.")]
		public ArrayList List()
		{
			// default list item
			ArrayList list = new ArrayList();

			// find handle
			int iFirst;
			WIN32_FIND_DATA finddata;
			bool bMixed = false;

			// check connection
			if (m_bConnected)
			{
				RaiseInternalMessage("LIST");

				// get first header
				bMixed = (this.m_bAlwaysIncludeFolders && m_sWildCard != "*.*");
				

				// are we mixing a wildcard with listing all folders?
				if(bMixed)
				{
					// get header
					iFirst = FtpFindFirstFileA(m_iConnection, "*.*",out finddata, 0, 0);
					int iLastError = Marshal.GetLastWin32Error();
					if (iFirst == 0)
					{
						// ERROR_NO_MORE_FILES on the first call just means an empty directory, so
						// an empty list is returned instead of an exception.
						if ((iLastError != ERROR_NO_MORE_FILES) && DescribeStatus(iLastError))
						{
							throw new System.Exception(m_sLastError);
						}

						return list;
					}

					// clean up
					iLastError = 0;

					// get <folder>
					string sName = finddata.FileName;
					// "." and ".." are always skipped, so neither appears in any listing.
					if (sName != "." && sName != ".." && (finddata.FileAttributes & FILE_ATTRIBUTE_DIRECTORY) == FILE_ATTRIBUTE_DIRECTORY)
					{
						// process
						list.Add(new ListItem(true, m_sRemoteDirectory, ListItemType.Folder, finddata.FileName, 0, GetWin32FileDateTime(finddata)));
					}
	
					// get remaining
					while(true)
					{
						// process for *.*
						if (InternetFindNextFileA(iFirst, out finddata)==false)
						{
							// clean up
							iLastError = Marshal.GetLastWin32Error();
							// the handle is closed after the loop
							if (iLastError == ERROR_NO_MORE_FILES)
							{
								break;
							}
							else
							{
								if (DescribeStatus(iLastError))
								{
									InternetCloseHandle(iFirst);
									throw new System.Exception(m_sLastError);
								}
							}

							break;
						}

						sName = finddata.FileName;
						if (sName != "." && sName != "..")
						{
							if ((finddata.FileAttributes & FILE_ATTRIBUTE_DIRECTORY) == FILE_ATTRIBUTE_DIRECTORY)
							{
								// process
								list.Add(new ListItem(true, m_sRemoteDirectory, ListItemType.Folder, finddata.FileName, 0, GetWin32FileDateTime(finddata)));
							}
						}

						// The message loop is pumped per entry so the UI stays responsive during
						// long listings. Event handlers may run while the listing is still in
						// progress.
						Application.DoEvents();
					}
					
					// close handle
					InternetCloseHandle(iFirst);
					iLastError = 0;
				}
			
				// get first header - check for error status with combined c/f wildcards
				iFirst = FtpFindFirstFileA(m_iConnection, m_sWildCard,out finddata, 0, 0);
				int iLastError2 = Marshal.GetLastWin32Error();
				if (iFirst == 0)
				{
					if ((iLastError2 != ERROR_NO_MORE_FILES) && DescribeStatus(iLastError2))
					{
						throw new System.Exception(m_sLastError);
					}

					// return any directories
					return list;
				}

				// clean up
				iLastError2 = 0;

				// get <folder>
				string sName2 = finddata.FileName;
				if (sName2 != "." && sName2 != "..")
				{
					// process
					if(bMixed)
					{
						if(!(bMixed && ((finddata.FileAttributes & FILE_ATTRIBUTE_DIRECTORY) == FILE_ATTRIBUTE_DIRECTORY)))
						{
							if ((finddata.FileAttributes & FILE_ATTRIBUTE_DIRECTORY) == FILE_ATTRIBUTE_DIRECTORY)
							{
								list.Add(new ListItem(true, m_sRemoteDirectory, ListItemType.Folder, finddata.FileName, 0, GetWin32FileDateTime(finddata)));
							}
							else
							{
								list.Add(new ListItem(true, m_sRemoteDirectory, ListItemType.File, finddata.FileName, GetWin32FileSize(finddata), GetWin32FileDateTime(finddata)));
							}
						}
					}
					else
					{
						// get <folder>
						if ((finddata.FileAttributes & FILE_ATTRIBUTE_DIRECTORY) == FILE_ATTRIBUTE_DIRECTORY)
						{
							list.Add(new ListItem(true, m_sRemoteDirectory, ListItemType.Folder, finddata.FileName, 0, GetWin32FileDateTime(finddata)));
						}
						else
						{
							list.Add(new ListItem(true, m_sRemoteDirectory, ListItemType.File, finddata.FileName, GetWin32FileSize(finddata), GetWin32FileDateTime(finddata)));
						}
					}
				}


				// get remaining
				while(true)
				{
					// process for *.*
					if (InternetFindNextFileA(iFirst, out finddata)==false)
					{
						// clean up
						iLastError2 = Marshal.GetLastWin32Error();
						// The end of the enumeration leaves the loop, and the handle is closed
						// after it.
						if (iLastError2 == ERROR_NO_MORE_FILES) break;

						if (DescribeStatus(iLastError2))
						{
							InternetCloseHandle(iFirst);
							throw new System.Exception(m_sLastError);
						}
						else
						{
							InternetCloseHandle(iFirst);
							return list;
						}
					}

					iLastError2=0;

					sName2 = finddata.FileName;
					if (sName2 != "." && sName2 != "..")
					{
						if(bMixed)
						{
							if(!(bMixed && ((finddata.FileAttributes & FILE_ATTRIBUTE_DIRECTORY) == FILE_ATTRIBUTE_DIRECTORY)))
							{
								if ((finddata.FileAttributes & FILE_ATTRIBUTE_DIRECTORY) == FILE_ATTRIBUTE_DIRECTORY)
								{
									list.Add(new ListItem(true, m_sRemoteDirectory, ListItemType.Folder, finddata.FileName, 0, GetWin32FileDateTime(finddata)));
								}
								else
								{
									list.Add(new ListItem(true, m_sRemoteDirectory, ListItemType.File, finddata.FileName, GetWin32FileSize(finddata), GetWin32FileDateTime(finddata)));
								}
							}
						}
						else
						{
							// get <folder>
							if ((finddata.FileAttributes & FILE_ATTRIBUTE_DIRECTORY) == FILE_ATTRIBUTE_DIRECTORY)
							{
								list.Add(new ListItem(true, m_sRemoteDirectory, ListItemType.Folder, finddata.FileName, 0, GetWin32FileDateTime(finddata)));
							}
							else
							{
								list.Add(new ListItem(true, m_sRemoteDirectory, ListItemType.File, finddata.FileName, GetWin32FileSize(finddata), GetWin32FileDateTime(finddata)));
							}
						}
					}

					iLastError2 = 0;

					Application.DoEvents();
				}
		
				// close handle
				InternetCloseHandle(iFirst);
			}

			return list;

		}

		#endregion
		
		#region GetFileSize

		/// <summary>
		/// Gets the filesize of the specified remote file
		/// </summary>
		/// <param name="remoteFile"></param>
		/// <returns></returns>
		[Description("Returns the size of a file on the server.")]
		public long GetFileSize(
			[Description("The remote file to get the size of.")] string remoteFile
			)
		{
			// check connection
			if (!m_bConnected)
			{
				return 0;
			}
			else
			{
				// get file size
				return GetWin32FileSize(GetWin32Data(remoteFile));
			}
		}

		#endregion
		
		#region GetServerTimeDifference

		/// <summary>
		/// Gets the time difference between the server and client
		/// </summary>
		/// <returns></returns>
		[Description("Returns the difference (in minutes) between the client and server.")]
		public int GetServerTimeDifference()
		{
			if(!m_bConnected)
				return 0;

			string localFile = Path.GetTempFileName();

			StreamWriter w = new StreamWriter(localFile, true);
			w.WriteLine("This is a temp file was uploaded by the GallaVio Ftp.NET component v" + this.Version + "\r\nThe file is used to compute the time difference between this server and a client PC and should be deleted within seconds.\r\nThe user who uploaded it was " + this.m_sUserID + " at " + DateTime.Now.ToLongTimeString() + " (client time).");
			w.Close();
			// The probe file goes into the current remote directory as "timediff.txt" and is
			// deleted once its server timestamp has been read. This replaces any existing file of
			// that name.
			if(FtpPutFileA(this.m_iConnection, localFile, "timediff.txt", FTP_TRANSFER_TYPE_ASCII, 0))
			{
				DateTime dtClient = DateTime.Now;
				DateTime dtServer = GetWin32FileDateTime(GetWin32Data("timediff.txt"));
				// delete the readme
				FtpDeleteFileA(m_iConnection, "timediff.txt");
				System.IO.File.Delete(localFile);

				TimeSpan ts = dtClient.Subtract(dtServer);

				return (int)ts.TotalMinutes;
			}
			else
			{
				System.IO.File.Delete(localFile);
				throw new System.Exception("Could not create temp file on " + this.m_sServer + " in " + this.m_sRemoteDirectory + " to obtain server time difference.");
			}
		}
		#endregion

		#region FilterList

		/// <summary>
		/// Returns an array of ListItem objects 
		/// </summary>
		/// <returns></returns>
		[Description("Returns a filtered list array containing only files or folders.")]
		public ArrayList FilterList(
            [Description("The directory listing to filter.")] ArrayList list, 
            [Description("The type of item to filter for.")] GallaVio.Net.Ftp.ListItemType filter)
		{
			ArrayList sorted = new ArrayList();
			foreach(ListItem item in list)
			{
				// Items are compared by type only, and their order is kept.
				if(item.ItemType == filter)
					sorted.Add(item);
			}
			return sorted;
		}

		#endregion

		#region SortList

		/// <summary>
		/// Returns a sorted ArrayList of ListItem objects
		/// </summary>
		/// <returns></returns>
		[Description("Sorts a folder listing.")]
		public ArrayList SortList(
            [Description("The directory listing to sort.")] ArrayList list, 
            [Description("The type of sorting to perform.")] GallaVio.Net.Ftp.ListSortOrder sortOrder)
		{
			ArrayList sorted = new ArrayList();

			switch(sortOrder)
			{
				case ListSortOrder.FolderFileAsc:
				case ListSortOrder.FolderFileDesc:
				{
					ArrayList folderlist = FilterList(list, ListItemType.Folder);
					// The folder/file orders map to the plain name orders by adding 2:
					// FolderFileAsc (0) becomes NameAsc (2), and FolderFileDesc (1) becomes
					// NameDesc (3). That keeps the enum order fixed.
					folderlist = SortList(folderlist, sortOrder + 2);
					ArrayList filelist = FilterList(list, ListItemType.File);
					filelist = SortList(filelist, sortOrder + 2);
					// In ascending order folders come first; in descending order files come first,
					// each group sorted by name.
					if(sortOrder == ListSortOrder.FolderFileAsc)
					{
						foreach(ListItem item in folderlist)
						{
							sorted.Add(item);
						}
						foreach(ListItem item in filelist)
						{
							sorted.Add(item);
						}
					}
					else
					{
						foreach(ListItem item in filelist)
						{
							sorted.Add(item);
						}
						foreach(ListItem item in folderlist)
						{
							sorted.Add(item);
						}
					}
				}
					break;

				case ListSortOrder.NameAsc:
					// The name sorts reorder the caller's list in place and return that same
					// instance. The folder/file sorts build new lists from filtered copies.
					sorted = list;
					sorted.Sort(new ListSortAsc());
					break;

				case ListSortOrder.NameDesc:
					sorted = list;
					sorted.Sort(new ListSortDesc());
					break;
			}
			return sorted;
		}

		#endregion

		#region ListToXml

		/// <summary>
		/// Returns an XML document listing for the specified list array
		/// </summary>
		/// <param name="list"></param>
		/// <returns></returns>
		[Description("Returns an XML representation of a folder listing.")]
		public string ListToXml(
            [Description("The directory listing to produce Xml for.")] ArrayList list) 
		{
			return this.ListToXml(list, "");
		}

		/// <summary>
		/// Returns an XML document listing for the specified list array
		/// </summary>
		/// <param name="list"></param>
		/// <param name="stylesheet">The stylesheet to include in an href="" attribute or empty string for none</param>
		/// <returns></returns>
		[Description("Returns an XML representation of a folder listing.")]
		public string ListToXml(
            [Description("The directory listing to produce Xml for.")] ArrayList list, 
            [Description("The XSL stylesheet to set in the Xml processing instructions.")] string stylesheet)
		{
			XmlDocument xd = new XmlDocument();
			// create <instructions>
			XmlProcessingInstruction x = xd.CreateProcessingInstruction("xml", "version=\"1.0\"");
			xd.AppendChild(x);
			// add stylesheet
			if(stylesheet.Length > 0)
			{
				XmlProcessingInstruction xsl = xd.CreateProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"" + stylesheet + "\"");
				xd.AppendChild(xsl);
			}

			// create <root>
			XmlElement e = xd.CreateElement(XmlFtpRoot);
			if(this.m_sServer.Length > 0)
			{
				e.SetAttribute(XmlFtpAttrServer, this.m_sServer);
				e.SetAttribute(XmlFtpAttrPort, this.m_iPort.ToString());
				e.SetAttribute(XmlFtpAttrUserID, this.m_sUserID);
				e.SetAttribute(XmlFtpAttrConnected, "true");
			}
			else
			{
				e.SetAttribute(XmlFtpAttrConnected, "false");
			}
			// The dir attribute depends on the first item alone. A list whose first item is local
			// is labelled with the local directory, and its server attribute is replaced by
			// "Local".
			if(list.Count > 0)
			{
				ListItem first = (ListItem)list[0];
				if(first.IsRemoteItem)
				{
					e.SetAttribute(XmlFtpAttrDir, this.m_sRemoteDirectory);
				}
				else
				{
					e.SetAttribute(XmlFtpAttrDir, this.m_sLocalDirectory);
					e.SetAttribute(XmlFtpAttrServer, "Local");
				}
			}
			e.SetAttribute(XmlFtpAttrVersion, this.Version.ToString());
			// Times are written as local time in the form yyyy-MM-ddTHH:mm:ss, with no zone
			// offset.
			e.SetAttribute(XmlFtpAttrDateTime, DateTime.Now.ToString("yyyy-MM-dd") + "T" + DateTime.Now.ToString("HH:mm:ss"));
			xd.AppendChild(e);

			foreach(ListItem item in list)
			{
				XmlElement f;
				//---------------------
				// create item object
				//---------------------
				if(item.ItemType == ListItemType.Folder) 
				{
					f = xd.CreateElement(XmlFtpFolder);
					f.SetAttribute(XmlFtpAttrName, item.Name);		
				}
				else	// file
				{
					f = xd.CreateElement(XmlFtpFile);	
					f.SetAttribute(XmlFtpAttrName, item.Name);		
					f.SetAttribute(XmlFtpAttrSize, item.Size.ToString());
				}					
				//-----------------
				// shared details
				//-----------------
				f.SetAttribute(XmlFtpAttrDateTime, item.DateTime.ToString("yyyy-MM-dd") + "T" + item.DateTime.ToString("HH:mm:ss"));
				f.SetAttribute(XmlFtpAttrType, item.Description);
				//-------------------
				// append the item
				//-------------------
				if(item.IsRemoteItem)
				{
					f.SetAttribute(XmlFtpAttrRemote, "true");
				}
				else
				{
					f.SetAttribute(XmlFtpAttrRemote, "false");
				}
				e.AppendChild(f);
			}
			return xd.OuterXml;
		}
		#endregion

		#endregion

		#region Private Methods

		/// <summary>
		/// Gets the Win32 data for a file
		/// </summary>
		/// <param name="remoteFile"></param>
		/// <returns></returns>
		private WIN32_FIND_DATA GetWin32Data(string remoteFile)
		{
			// check connection
			if (!m_bConnected)
			{
				throw new System.Exception("Not connected.");
			}
			else	
			{
				// get filesize
				int iHandle;
				WIN32_FIND_DATA find;
				// Only the first match is read, and the handle is closed straight away. If the
				// exact name is not found, the search is retried with a trailing "*", and the
				// first entry that starts with the name is returned.
				iHandle = FtpFindFirstFileA(m_iConnection, remoteFile, out find, 0, 0);
				if (iHandle == 0)
				{
					// try another wildcard
					iHandle = FtpFindFirstFileA(m_iConnection, remoteFile + "*", out find, 0, 0);
					if (iHandle == 0)
					{
						DescribeStatus(Marshal.GetLastWin32Error());
						throw new System.Exception(m_sLastError + " getting file data for '" + remoteFile + "'");
					}
					else
					{
						// close handle
						InternetCloseHandle(iHandle);
						return find;
					}
				}
				else
				{
					// close handle
					InternetCloseHandle(iHandle);
					return find;
				}
			}
		}

		/// <summary>
		/// Converts Win32 data to a filesize
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		private long GetWin32FileSize(WIN32_FIND_DATA data)
		{
			// folders have no filesize
			if(data.FileAttributes == FILE_ATTRIBUTE_DIRECTORY)
				return 0; 
			// get file size
			long size = 0;
			// The two 32-bit halves are combined as high * 2^32 + low. For example, high = 1 and
			// low = 16 give 4294967312 bytes.
			size = (data.FileSizeHigh * (MAXDWORD + 1));
			return size + data.FileSizeLow;
		}

		/// <summary>
		/// Converts Win32 data to a file date and time
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		private DateTime GetWin32FileDateTime(WIN32_FIND_DATA data)
		{
			// ftp servers return different timestamps for different files
			// check all of them - in order of writetime, accesstime, createtime
			System.Runtime.InteropServices.FILETIME filetime;
			SYSTEMTIME systime = new SYSTEMTIME();

			if((data.LastWriteTime.dwHighDateTime != 0) || (data.LastWriteTime.dwLowDateTime != 0))
			{
				filetime = data.LastWriteTime;
			}
			else if((data.LastAccessTime.dwHighDateTime != 0) || (data.LastAccessTime.dwLowDateTime != 0))
			{
				filetime = data.LastAccessTime;
			}
			else if((data.CreationTime.dwHighDateTime != 0) || (data.CreationTime.dwLowDateTime != 0))
			{
				filetime = data.CreationTime;
			}
			else return new DateTime(0);
			
			if(!FileTimeToSystemTime(ref filetime, ref systime))
				return new DateTime(0);

			// return date
			return new DateTime(systime.Year,systime.Month,systime.Day, systime.Hour, systime.Minute, systime.Second);
		}

		/// <summary>
		/// This function takes an error returned by W32 FTP and converts it into a friendly error
		/// and raises the ServerResponse event - returns true if the connection was lost
		///</summary>
		/// <param name="lastError"></param>
		/// <returns></returns>
		private bool DescribeStatus(int lastError)
		{
			// set default status
			bool connectionLost = false;

			// A zero error code is mapped to 12003 so that success paths still pull the server's
			// text reply through InternetGetLastResponseInfoA and raise it as ServerResponse
			// events. Only the connection-drop cases return true.
			if(lastError == 0)
				lastError = 12003;

            // convert constants into friendly messages
			// resource: http://msdn.microsoft.com/library/default.aspx?url=/library/en-us/wininet/wininet/appendix_a.asp
			switch(lastError)
			{
				case 87:
					// this fires if you try and move into a higher directory
					m_sLastError = "Cannot move to higher directory";
					break;

				case 12001: // 0x2EF1
					// No more handles could be generated at this time.
					m_sLastError = "No more handles could be generated at this time";
					break;

				case 12002: // 0x2EF2
					// The request has timed out.
					m_sLastError = "The request has timed out.";
					break;
					
				case 12003: // 0x2EF3
					// An extended error was returned from the server. This is
					// typically a string or buffer containing a verbose error
					// situation. For Ftp requests, the InternetGetLastResponseInfo
					// function can retrieve the error text.
					const int MAXLEN = 4096;
					// allocate buffer for FTP error and GetLastError output message
					StringBuilder sbErr = new StringBuilder(MAXLEN);
					int iBuffLength;		// receives the length of the message in the buffer
					int ierr;
					iBuffLength = MAXLEN;
					ierr = Marshal.GetLastWin32Error();
					// get and output Ftp error
					InternetGetLastResponseInfoA(ref ierr, sbErr, ref iBuffLength);

					// response received, show it
					if (sbErr.Length > 4)
					{
						// FTP error exists
						m_sLastError = sbErr.ToString();
					}
					else
					{
						m_sLastError = "";
					}
					break;

					// Internet Err codes
				case 12004: // 0x2EF4
					// An internal error has occurred.
					m_sLastError = "An internal error has occurred.";
					break;

				case 12005: // 0x2EF5
					// The URL is invalid. 
					m_sLastError = "The URL is invalid.";
					break;

				case 12006: // 0x2EF6
					// The URL's scheme could not be recognized, or is not
					// supported.
					m_sLastError = "The URL scheme could not be recognized, or is not supported.";
					break;

				case 12007: // 0x2EF7
					// The server name could not be resolved.
					m_sLastError = "The server name could not be resolved.";
					break;

				case 12008: // 0x2EF8
					// The requested protocol could not be located.
					m_sLastError = "The requested protocol could not be located.";
					break;

				case 12009: // 0x2EF9
					// A request to Ftp.InternetQueryOption or Ftp.InternetSetOption
					// specified an invalid option value.
					m_sLastError = "A request to InternetQueryOption or InternetSetOption specified an invalid option value.";
					break;

				case 12010: // 0x2EFA
					// The length of an option supplied to Ftp.InternetQueryOptions
					// or Ftp.InternetSetOption is incorrect for the type of option
					// specified.
					m_sLastError = "The length of an option supplied to InternetQueryOption or InternetSetOption is incorrect for the type of option specified.";
					break;

				case 12011: // 0x2EFB
					// The request option can not be set, only queried.
					m_sLastError = "The request option can not be set, only queried.";
					break;

				case 12012: // 0x2EFC
					// The Win32 Internet support is being shutdown or unloaded.
					m_sLastError = "The Win32 Internet support is being shutdown or unloaded.";
					break;

				case 12013: // 0x2EFD
					// The request to connect and log on to an Ftp server could not
					// be completed because the supplied user name is
					// incorrect.
					m_sLastError = "The request to connect and login to the Ftp server could not be completed because the supplied user name is incorrect.";
					break;

				case 12014: // 0x2EFE
					// The request to connect and log on to an Ftp server could not
					// be completed because the supplied password is
					// incorrect.
					m_sLastError = "The request to connect and login to the Ftp server could not be completed because the supplied password is incorrect.";
					break;

				case 12015: // 0x2EFF
					// The request to connect and log on to an Ftp server
					// failed.
					m_sLastError = "The request to connect to and login to the Ftp server failed.";
					break;

				case 12016: // 0x2F00
					// The requested operation is invalid.
					m_sLastError = "The requested operation is invalid.";
					break;

				case 12017: // 0x2F01
					// The operation was canceled, usually because the
					// handle on which the request was operating was closed
					// before the operation completed.
					m_sLastError = "The operation was canceled, usually because the handle on which the request was operating was closed before the operation completed.";
					break;

				case 12018: // 0x2F02
					// The type of handle supplied is incorrect for this
					// operation.
					m_sLastError = "The type of handle supplied is incorrect for this operation.";
					break;

				case 12019: // 0x2F03
					// The requested operation can not be carried out because the
					// handle supplied is not in the correct state.
					m_sLastError = "The requested operation can not be carried out because the handle supplied is not in the correct state.";
					break;

				case 12020: // 0x2F04
					// The request can not be made via a proxy.
					m_sLastError = "The request can not be made via a proxy.";
					break;

				case 12021: // 0x2F05
					// A required lookup could not be located
					m_sLastError = "A required registry value could not be located.";
					break;

				case 12022: // 0x2F06
					// A required lookup could not be located.
					m_sLastError = "A required registry value was located but is an incorrect type or has an invalid value.";
					break;

				case 12023: // 0x2F07
					// Direct networking access cannot be made at this
					// time.
					m_sLastError = "Direct network access cannot be made at this time.";
					break;

				case 12024: // 0x2F08
					// An asynchronous request could not be made because a
					// zero context value was supplied.
					m_sLastError = "An asynchronous request could not be made because a zero context value was supplied.";
					break;

				case 12025: // 0x2F09
					// An asynchronous request could not be made because a
					// callback function has not been set.
					m_sLastError = "An asynchronous request could not be made because a callback function has not been set.";
					break;

				case 12026: // 0x2F0A
					// The required operation could not be completed
					// because one or more requests are pending.
					m_sLastError = "The required operation could not be completed because one or more requests are pending.";
					break;

				case 12027: // 0x2F0B
					// The format of the request is invalid.
					m_sLastError = "The format of the request is invalid.";
					break;

				case 12028: // 0x2F0C
					// The requested item could not be located.
					m_sLastError = "The requested item could not be located.";
					break;

				case 12029: // 0x2F0D
					// The attempt to connect to the server failed.
					m_sLastError = "The attempt to connect to the server failed.";
					break;

				case 12030: // 0x2F0E
					// The connection with the server has been terminated.
					m_sLastError = "The connection with the server has been terminated.";
					break;

				case 12031: // 0x2F0F
					// The connection with the server has been reset.
					m_sLastError = "The connection with the server has been reset.";
					break;

				case 12036: // 0x2F14
					// The request failed because the handle already exists.
					m_sLastError = "The request failed because the handle already exists.";
					break;

				//--------
				// Ftp specific
				//--------
				case 12110: // 0x2F5E
					m_sLastError = "The request failed because a transfer is in progress.";
					break;

				case 12111: // 0x2F5F
					m_sLastError = "The connection with the server has been dropped.";
					break;

				case 12112: // 0x2F60
					m_sLastError = "The request failed because no passive mode is available.";
					break;

					// Unknown Error
				default:
					StringBuilder sb = new StringBuilder(256);
					// The system message is looked up for lastError. An empty result falls back to a
					// fixed text.
					FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM, IntPtr.Zero, lastError, 0, sb, sb.Capacity, IntPtr.Zero);
					m_sLastError = sb.ToString();
					if(sb.Length == 0)
					{
						m_sLastError = "Error details not available.";
					}
					break;
			}

			// print details
			// check for server response - that text only respone
			if (lastError == 12003)
			{
				// A multi-line reply is split on both '\r' and '\n', so each CRLF produces an
				// empty entry. The blank check below drops those entries, and each remaining line
				// is raised as its own ServerResponse event.
				if(m_sLastError.IndexOf("\r\n") > 0)
				{
					if(this.ServerResponseEventHandlerList != null)
					{
						string[] l = m_sLastError.Split("\r\n".ToCharArray());
						for(int i=l.GetLowerBound(0); i<=l.GetUpperBound(0);i++)
						{
							string sLine = l[i].Trim();
							if(sLine.Length>0)
							{
								ServerResponseEventHandlerList(this, new ServerResponseEventArgs(sLine));
							}
						}
					}
				}
				else if(m_sLastError.Length > 0)
				{
					if(m_sLastError.Substring(0, 3) == "421")
					{
						if(ConnectionStateEventHandlerList != null)
							ConnectionStateEventHandlerList(this, new ConnectionStateEventArgs(ConnectionStatus.ConnectionDropped));
						m_bConnected = false;
						connectionLost = true;
					}
					else
					{
						if(ServerResponseEventHandlerList != null)
							ServerResponseEventHandlerList(this, new ServerResponseEventArgs(m_sLastError));
					}
				}
			}
			else
			{
				// Codes other than 12003 are prefixed with their number, so a timeout reads as
				// "12002 - The request has timed out.".
				m_sLastError = lastError.ToString() + " - " + m_sLastError;

				// These codes mean the control connection is gone. The flag is cleared here so
				// that a later Disconnect sends no QUIT over the dead link.
				if(lastError == 12030 || lastError == 12031 || lastError == 12111 || lastError == 12163)
				{
					if(ConnectionStateEventHandlerList != null)
						ConnectionStateEventHandlerList(this, new ConnectionStateEventArgs(ConnectionStatus.ConnectionDropped));
					m_bConnected = false;
					connectionLost = true;
				}
			}

			// return connection status - true is lost
			return connectionLost;
		}

		/// <summary>
		/// Raises internal messages
		/// </summary>
		/// <param name="message"></param>
		private void RaiseInternalMessage(string message)
		{
			if(m_bInternalMessages)
			{
				if(this.ServerResponseEventHandlerList != null)
					this.ServerResponseEventHandlerList(this, new ServerResponseEventArgs(message));
			}
			// Every internal message clears m_sLastError, so any text there belongs to the command
			// issued after this call.
			this.m_sLastError = "";
		}
		#endregion
	}
	#endregion
}
