/*
 * Tests file transfers, remote listing, and size and time queries against the shared pyftpdlib
 * server. The constructor gives each test its own files. It creates a remote folder named after a
 * new local temp folder and fills it with a 10000-byte random file, a copy in sub and a two-line
 * text file. It then logs every transfer event in events as a short string, connects in the
 * default active mode and points CD and LCD at the two folders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using GallaVio.Net;
using Xunit;

public class FtpTransferTests : IClassFixture<FtpServer>, IDisposable
{
	readonly FtpServer server;
	/// <summary>
	/// remote is assigned in the constructor from local's random name, so the remote and local
	/// folders share a name.
	/// </summary>
	readonly string local = Temp.Folder(), remote;
	readonly byte[] data = Temp.Bytes(10000);
	readonly List<string> events = new List<string>();
	readonly Ftp ftp = new Ftp();

	public FtpTransferTests(FtpServer server)
	{
		this.server = server;
		string name = Path.GetFileName(local);
		remote = Path.Combine(server.Root, name);
		Directory.CreateDirectory(Path.Combine(remote, "sub"));
		File.WriteAllBytes(Path.Combine(remote, "big.bin"), data);
		File.WriteAllBytes(Path.Combine(remote, "sub", "big.bin"), data);
		File.WriteAllText(Path.Combine(remote, "a.txt"), "a\nb\n");
		ftp.TransferStarting += (s, e) => events.Add("starting " + e.TotalBytes);
		ftp.TransferProgress += (s, e) => events.Add("progress " + e.TransferredBytes);
		ftp.TransferCancelling += (s, e) => events.Add("cancelling");
		ftp.TransferComplete += (s, e) => events.Add("complete");
		ftp.Connect("127.0.0.1", FtpServer.User, FtpServer.Password, server.Port);
		ftp.CD = name;
		ftp.LCD = local;
	}

	public void Dispose()
	{
		ftp.Dispose();
	}

	[Fact]
	public void GetFile_ToLcd_InBackground_Active()
	{
		ftp.GetFile("big.bin");
		Assert.Equal(data, File.ReadAllBytes(Path.Combine(local, "big.bin")));
		// Progress fires per 4096-byte block with the running total; the last block carries the
		// 1808-byte rest, so it reports 10000.
		Assert.Equal(new[] { "starting 10000", "progress 4096", "progress 8192", "progress 10000", "complete" }, events.ToArray());
	}

	[Fact]
	public void GetFile_ToFolderAndNamedFile_NotInBackground_Passive()
	{
		ftp.Passive = true;
		ftp.Connect();
		ftp.BackgroundTransfer = false;
		string folder = Temp.Folder();
		ftp.GetFile(Path.GetFileName(local) + "/big.bin", folder);
		Assert.Equal(data, File.ReadAllBytes(Path.Combine(folder, "big.bin")));
		// With BackgroundTransfer off, only starting and complete are raised, with no progress
		// events.
		Assert.Equal(new[] { "starting 10000", "complete" }, events.ToArray());

		// The time is a whole minute. Assert.Equal on DateTime compares only ticks, so the local
		// file's local-time stamp must hold the same clock reading the remote file has in UTC.
		DateTime time = DateTime.UtcNow.Date.AddMinutes(62);
		File.SetLastWriteTimeUtc(Path.Combine(remote, "sub", "big.bin"), time);
		ftp.GetFile("sub/big.bin", folder, "named.bin");
		Assert.Equal(data, File.ReadAllBytes(Path.Combine(folder, "named.bin")));
		Assert.Equal(new DateTime(time.Ticks), File.GetLastWriteTime(Path.Combine(folder, "named.bin")));
	}

	[Fact]
	public void GetFile_ToStream_AsciiAndCancel()
	{
		MemoryStream stream = new MemoryStream();
		ftp.TransferMode = Ftp.TransferType.Ascii;
		ftp.GetFile("a.txt", stream);
		// In ASCII mode each LF from the server arrives as CRLF.
		Assert.Equal("a\r\nb\r\n", System.Text.Encoding.ASCII.GetString(stream.ToArray()));

		Assert.Equal("Could not open remote file missing.bin", Assert.Throws<Exception>(() => ftp.GetFile("missing.bin", stream)).Message);
		events.Clear();
		// Cancelling in TransferStarting raises TransferCancelling without TransferComplete and
		// leaves an empty local file.
		ftp.TransferStarting += (s, e) => e.Cancel = true;
		ftp.GetFile("big.bin");
		Assert.Equal(new[] { "starting 10000", "cancelling" }, events.ToArray());
		Assert.Equal(0, new FileInfo(Path.Combine(local, "big.bin")).Length);
	}

	[Fact]
	public void PutFile_FromLcdPathAndStream_IntoFoldersAndNames()
	{
		File.WriteAllBytes(Path.Combine(local, "up.bin"), data);
		ftp.PutFile("up.bin");
		Assert.Equal(data, File.ReadAllBytes(Path.Combine(remote, "up.bin")));
		Assert.Equal(new[] { "starting 10000", "progress 4096", "progress 8192", "progress 10000", "complete" }, events.ToArray());

		ftp.BackgroundTransfer = false;
		ftp.Passive = true;
		ftp.Connect();
		string name = Path.GetFileName(local);
		// A second argument names the remote folder relative to CD, and a third renames the file;
		// a stream upload takes a full remote path.
		ftp.PutFile(Path.Combine(local, "up.bin"), name + "/sub");
		Assert.Equal(data, File.ReadAllBytes(Path.Combine(remote, "sub", "up.bin")));
		ftp.PutFile(Path.Combine(local, "up.bin"), name, "renamed.bin");
		Assert.Equal(data, File.ReadAllBytes(Path.Combine(remote, "renamed.bin")));
		ftp.PutFile(new MemoryStream(data), name + "/stream.bin");
		Assert.Equal(data, File.ReadAllBytes(Path.Combine(remote, "stream.bin")));
		Assert.Throws<FileNotFoundException>(() => ftp.PutFile("missing.bin"));
	}

	[Fact]
	public void PutFile_CancelledInProgress_RemovesTheRemoteFile()
	{
		// Cancelling at the first progress event stops after 4096 bytes; here complete follows
		// cancelling, and the partial remote file is deleted.
		ftp.TransferProgress += (s, e) => e.Cancel = true;
		ftp.PutFile(new MemoryStream(data), "cancelled.bin");
		Assert.Equal(new[] { "starting 10000", "progress 4096", "cancelling", "complete" }, events.ToArray());
		Assert.False(File.Exists(Path.Combine(remote, "cancelled.bin")));
	}

	[Fact]
	public void Transfers_DataConnectionReset_Throw()
	{
		// In passive mode, this server resets the data socket, so each transfer throws 12111 and
		// neither raises TransferComplete; Connect reopens the session before the upload.
		using(BrokenFtpServer broken = new BrokenFtpServer())
		using(Ftp other = new Ftp())
		{
			other.TransferComplete += (s, args) => events.Add("complete");
			other.Connect("127.0.0.1", "u", "p", broken.Port, true);
			Exception e = Assert.Throws<Exception>(() => other.GetFile("x.bin", new MemoryStream()));
			Assert.Equal("12111 - The connection with the server has been dropped.", e.Message);
			other.Connect();
			e = Assert.Throws<Exception>(() => other.PutFile(new MemoryStream(data), "x.bin"));
			Assert.Equal("12111 - The connection with the server has been dropped.", e.Message);
			Assert.Empty(events);
		}
	}

	/// <summary>
	/// Ordering by name makes the assertions independent of the server's listing order.
	/// </summary>
	static string Names(ArrayList list)
	{
		return string.Join(",", list.Cast<Ftp.ListItem>().OrderBy(i => i.Name).Select(i => i.Name));
	}

	[Fact]
	public void List_ItemsWildcardsAndFolders()
	{
		DateTime time = new DateTime(2020, 5, 6);
		File.SetLastWriteTimeUtc(Path.Combine(remote, "a.txt"), time);
		ArrayList list = ftp.List();
		Assert.Equal("a.txt,big.bin,sub", Names(list));
		Ftp.ListItem text = list.Cast<Ftp.ListItem>().Single(i => i.Name == "a.txt");
		Assert.Equal(4, text.Size);
		Assert.Equal(time, text.DateTime);
		Assert.True(text.IsRemoteItem);
		Assert.Equal("TXT File", text.Description);
		Ftp.ListItem folder = list.Cast<Ftp.ListItem>().Single(i => i.Name == "sub");
		Assert.Equal(Ftp.ListItemType.Folder, folder.ItemType);
		Assert.Equal("File Folder", folder.Description);
		Assert.Equal(16, text.GetIcon(false).Width);

		// A wildcard filters only files while AlwaysIncludeFolders is on. List("sub") also moves
		// CD into sub, so the next List shows sub's contents; an empty wildcard shows every file
		// there.
		ftp.Wildcard = "*.txt";
		Assert.Equal("a.txt,sub", Names(ftp.List()));
		ftp.AlwaysIncludeFolders = false;
		Assert.Equal("a.txt", Names(ftp.List()));
		Assert.Equal("", Names(ftp.List("sub")));
		Assert.EndsWith("/sub", ftp.CD);
		ftp.Wildcard = "";
		Assert.Equal("big.bin", Names(ftp.List()));
		ftp.MkDir("empty");
		Assert.Empty(ftp.List("empty"));
	}

	[Fact]
	public void GetFileSize_And_ServerTimeDifference()
	{
		Assert.Equal(10000, ftp.GetFileSize("big.bin"));
		Assert.Equal(10000, ftp.GetFileSize("sub/big.bin"));
		Exception e = Assert.Throws<Exception>(() => ftp.GetFileSize("missing.bin"));
		Assert.Equal("18 - There are no more files. getting file data for 'missing.bin'", e.Message);
		// Counting the temp folder's files before and after checks that the time query leaves no
		// local temporary file behind.
		int tempFiles = Directory.GetFiles(Path.GetTempPath()).Length;
		using(FtpServer india = new FtpServer("IST-5:30"))
		using(Ftp other = new Ftp())
		{
			other.Connect("127.0.0.1", FtpServer.User, FtpServer.Password, india.Port);
			// LIST times have no seconds, so the answer lies within a minute of the zones' difference
			int expected = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes - 330;
			Assert.InRange(other.GetServerTimeDifference(), expected - 1, expected + 1);
			Assert.False(File.Exists(Path.Combine(india.Root, "timediff.txt")));
			other.Disconnect();
			// Without a session the difference is 0, not an error.
			Assert.Equal(0, other.GetServerTimeDifference());
		}
		Assert.Equal(tempFiles, Directory.GetFiles(Path.GetTempPath()).Length);
	}

	[Fact]
	public void WebRequest_DownloadsAndUploads()
	{
		// pyftpdlib 1.5.7 can lose another session's socket when an active-mode session closes
		// late: so these sessions get a server of their own, stopped at the end.
		using(FtpServer own = new FtpServer())
		{
			File.WriteAllBytes(Path.Combine(own.Root, "big.bin"), data);
			string prefix = "ftp://127.0.0.1:" + own.Port + "/";
			// Registering this exact prefix makes WebRequest.Create hand these URLs to the
			// library's FtpWebRequestCreator instead of the framework's FTP handler.
			WebRequest.RegisterPrefix(prefix, new FtpWebRequestCreator());
			WebRequest download = WebRequest.Create(prefix + "big.bin");
			download.Credentials = new NetworkCredential(FtpServer.User, FtpServer.Password);
			download.Timeout = 5000;
			MemoryStream received = new MemoryStream();
			using(WebResponse response = download.GetResponse())
				response.GetResponseStream().CopyTo(received);
			Assert.Equal(data, received.ToArray());

			WebRequest request = WebRequest.Create(prefix + "web.bin");
			request.Credentials = new NetworkCredential(FtpServer.User, FtpServer.Password);
			using(Stream upload = request.GetRequestStream())
				upload.Write(data, 0, data.Length);
			request.GetResponse().Close();
			Assert.Equal(data, File.ReadAllBytes(Path.Combine(own.Root, "web.bin")));
		}
	}
}
