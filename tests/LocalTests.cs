/*
 * Tests the client parts that need no FTP server: the local listing through LCD, filtering,
 * sorting, XML export, shell descriptions and icons, the about box, and HTTP download from a local
 * http.server. Each instance gets a fresh temp folder holding two files and two folders with
 * mixed-case names.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GallaVio.Net;
using Xunit;

public class LocalTests
{
	readonly string dir = Temp.Folder();
	readonly Ftp ftp = new Ftp();

	public LocalTests()
	{
		File.WriteAllText(Path.Combine(dir, "b.txt"), "hello");
		File.WriteAllText(Path.Combine(dir, "C.dat"), "x");
		Directory.CreateDirectory(Path.Combine(dir, "a"));
		Directory.CreateDirectory(Path.Combine(dir, "D"));
	}

	/// <summary>
	/// Setting LCD checks the folder and raises LocalDirectoryChanged; LocalList then lists it.
	/// </summary>
	ArrayList List()
	{
		ftp.LCD = dir;
		return ftp.LocalList();
	}

	static string Names(ArrayList list)
	{
		return string.Join(",", list.Cast<Ftp.ListItem>().Select(i => i.Name));
	}

	[Fact]
	public void LCD_And_LocalList_ListTheFolder()
	{
		string changed = null;
		ftp.LocalDirectoryChanged += (s, e) => changed = e.Path;
		ArrayList list = List();
		// LCD is kept with a trailing slash added.
		Assert.Equal(dir + "/", changed);
		Ftp.ListItem file = list.Cast<Ftp.ListItem>().Single(i => i.Name == "b.txt");
		Assert.Equal(Ftp.ListItemType.File, file.ItemType);
		Assert.Equal(5, file.Size);
		Assert.False(file.IsRemoteItem);
		Assert.Equal(Ftp.ListItemType.Folder, list.Cast<Ftp.ListItem>().Single(i => i.Name == "a").ItemType);
		Assert.Equal(4, list.Count);
		// An unknown folder throws and leaves LCD unchanged.
		Assert.Throws<Exception>(() => ftp.LCD = Path.Combine(dir, "missing"));
		Assert.Equal(dir + "/", ftp.LCD);
	}

	[Fact]
	public void FilterList_And_SortList_InEveryOrder()
	{
		ArrayList list = List();
		Assert.Equal("a,D", Names(ftp.SortList(ftp.FilterList(list, Ftp.ListItemType.Folder), Ftp.ListSortOrder.NameAsc)));
		// Name orders ignore case (a, b.txt, C.dat, D). FolderFileAsc puts folders first, and
		// FolderFileDesc reverses the whole order.
		Assert.Equal("a,D,b.txt,C.dat", Names(ftp.SortList(list, Ftp.ListSortOrder.FolderFileAsc)));
		Assert.Equal("C.dat,b.txt,D,a", Names(ftp.SortList(list, Ftp.ListSortOrder.FolderFileDesc)));
		Assert.Equal("a,b.txt,C.dat,D", Names(ftp.SortList(list, Ftp.ListSortOrder.NameAsc)));
		Assert.Equal("D,C.dat,b.txt,a", Names(ftp.SortList(list, Ftp.ListSortOrder.NameDesc)));
	}

	[Fact]
	public void ListToXml_WritesItemsAndStylesheet()
	{
		ArrayList list = ftp.SortList(List(), Ftp.ListSortOrder.NameAsc);
		string xml = ftp.ListToXml(list);
		// The root element holds the connection state, LCD, "Local" as the server here, the
		// version and a time stamp; the stylesheet instruction appears only when an href is
		// passed.
		Assert.StartsWith("<?xml version=\"1.0\"?><gallavioftp connected=\"false\" dir=\"" + dir + "/\" server=\"Local\" version=\"1.0.0\" dateTime=\"", xml);
		Assert.Contains("<folder name=\"a\" dateTime=\"", xml);
		Assert.Contains("<file name=\"b.txt\" size=\"5\" dateTime=\"", xml);
		Assert.Contains("type=\"TXT File\" remote=\"false\" />", xml);
		Assert.DoesNotContain("xml-stylesheet", xml);
		Assert.Contains("<?xml-stylesheet type=\"text/xsl\" href=\"list.xsl\"?>", ftp.ListToXml(list, "list.xsl"));
	}

	[Fact]
	public void ListItem_DescriptionAndIcons_ComeFromTheShell()
	{
		ArrayList list = List();
		Ftp.ListItem file = list.Cast<Ftp.ListItem>().Single(i => i.Name == "b.txt");
		Assert.Equal("TXT File", file.Description);
		Assert.Equal("File Folder", list.Cast<Ftp.ListItem>().Single(i => i.Name == "a").Description);
		// GetIcon(true) gives the 32-pixel shell icon and GetIcon(false) the 16-pixel one.
		Assert.Equal(32, file.GetIcon(true).Width);
		Assert.Equal(16, file.GetIcon(false).Height);
		Assert.StartsWith("File b.txt ", file.ToString());
		Assert.EndsWith(" 5 byte(s)", file.ToString());
	}

	[Fact]
	public void About_ShowsNameAndVersion()
	{
		string text = null;
		// About() does not return while the form is open. This WinForms timer ticks on the same
		// thread, so it can read the first open form's caption and control texts and close it.
		Timer timer = new Timer();
		timer.Interval = 200;
		timer.Tick += (s, e) =>
		{
			foreach(Form f in Application.OpenForms)
			{
				text = f.Text + "|" + string.Join("|", f.Controls.Cast<Control>().Select(c => c.Text));
				f.Close();
				timer.Stop();
				break;
			}
		};
		timer.Start();
		ftp.About();
		Assert.Contains("Ftp.net", text);
		Assert.Contains("Version 1.0.0", text);
		Assert.Equal(new Version(1, 0, 0), ftp.Version);
	}

	[Fact]
	public void GetFileHttp_DownloadsWithEvents()
	{
		using(HttpServer http = new HttpServer())
		{
			byte[] page = Temp.Bytes(21);
			File.WriteAllBytes(Path.Combine(http.Root, "page.txt"), page);
			long progress = 0;
			bool complete = false;
			ftp.TransferProgress += (s, e) => progress = e.TransferredBytes;
			ftp.TransferComplete += (s, e) => complete = true;
			// Given only a folder, the file keeps the URL's name; the 21-byte page raises progress
			// at 21. Cancelling during progress leaves no cancelled.txt.
			ftp.GetFileHttp("http://127.0.0.1:" + http.Port + "/page.txt", dir);
			Assert.Equal(page, File.ReadAllBytes(Path.Combine(dir, "page.txt")));
			Assert.Equal(21, progress);
			Assert.True(complete);
			ftp.TransferProgress += (s, e) => e.Cancel = true;
			ftp.TransferCancelling += (s, e) => complete = false;
			ftp.GetFileHttp("http://127.0.0.1:" + http.Port + "/page.txt", dir, "cancelled.txt");
			Assert.False(complete || File.Exists(Path.Combine(dir, "cancelled.txt")));
			Exception e2 = Assert.Throws<Exception>(() => ftp.GetFileHttp(""));
			Assert.Equal("No url specified to download from", e2.Message);
		}
	}
}
