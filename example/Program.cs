using System;
using System.IO;
using GallaVio.Net;

namespace GallaVio.Net.Example
{
	/// <summary>
	/// Uploads a file, lists the remote folder, downloads the file again and disconnects.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if(args.Length != 5)
			{
				Console.WriteLine("usage: Example.exe server port user password localfile");
				return 2;
			}

			Ftp ftp = new Ftp();
			ftp.ServerResponse += (sender, e) => Console.WriteLine(e.Message);
			try
			{
				ftp.Connect(args[0], args[2], args[3], int.Parse(args[1]));
				ftp.PutFile(Path.GetFullPath(args[4]));

				// folders first, then files
				foreach(Ftp.ListItem item in ftp.SortList(ftp.List(), Ftp.ListSortOrder.FolderFileAsc))
					Console.WriteLine(item);

				// download it again into a temporary folder
				string sFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
				Directory.CreateDirectory(sFolder);
				ftp.LCD = sFolder;
				string sName = Path.GetFileName(args[4]);
				ftp.GetFile(sName);
				Console.WriteLine(sName + " downloaded to " + ftp.LCD + ": " + new FileInfo(Path.Combine(sFolder, sName)).Length + " byte(s)");

				ftp.Disconnect();
				return 0;
			}
			catch(System.Exception e)
			{
				Console.WriteLine("Error: " + e.Message);
				return 1;
			}
		}
	}
}
