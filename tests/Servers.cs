/*
 * Provides the test peers and helpers. The FTP and HTTP servers run as child processes, each on a
 * free loopback port with its own temp root. A misbehaving FTP server is scripted in-process, and
 * helpers make temp folders and repeatable random bytes. Parallel tests are disabled
 * assembly-wide, so tests use the servers one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A peer on 127.0.0.1, started by /usr/bin/python3 with a free port and a temporary folder.
/// </summary>
public abstract class LocalServer : IDisposable
{
	public readonly string Root = Temp.Folder();
	public readonly int Port;
	Process process;

	protected LocalServer(string arguments)
	{
		// Port 0 lets the OS pick a free port, which is released again so the child process can
		// bind it.
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		Port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		ProcessStartInfo info = new ProcessStartInfo("/usr/bin/python3", string.Format(arguments, Port, Root));
		info.UseShellExecute = false;
		info.WorkingDirectory = Root;
		info.RedirectStandardError = true;
		info.RedirectStandardOutput = true;
		process = Process.Start(info);
		// Both redirected streams are read asynchronously, so a full pipe cannot stall the child.
		process.BeginErrorReadLine();
		process.BeginOutputReadLine();
		// Retries every 100 ms until a TCP connect succeeds, rethrowing the 101st failure after
		// about ten seconds.
		for(int i = 0; ; i++)
		{
			try { new TcpClient("127.0.0.1", Port).Close(); return; }
			catch(SocketException) { if(i == 100) throw; Thread.Sleep(100); }
		}
	}

	public void Dispose()
	{
		process.Kill();
		process.WaitForExit();
	}
}

public class FtpServer : LocalServer
{
	public const string User = "user", Password = "secret";
	/// <summary>
	/// {0} and {1} take the port and root; -w allows writing.
	/// </summary>
	const string Options = " -i 127.0.0.1 -p {0} -d {1} -u " + User + " -P " + Password + " -w";
	public FtpServer() : base("-m pyftpdlib" + Options) {}

	/// <summary>A server that lists local times of the given POSIX zone instead of UTC.</summary>
	internal FtpServer(string zone) : base("-c \"import os, time, runpy, pyftpdlib.handlers as h; os.environ['TZ'] = '" + zone
		+ "'; time.tzset(); h.FTPHandler.use_gmt_times = False; runpy.run_module('pyftpdlib', run_name='__main__')\"" + Options) {}
}

public class HttpServer : LocalServer
{
	public HttpServer() : base("-m http.server --bind 127.0.0.1 {0}") {}
}

public static class Temp
{
	public static string Folder()
	{
		string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Directory.CreateDirectory(dir);
		return dir;
	}

	public static byte[] Bytes(int count)
	{
		byte[] data = new byte[count];
		// Seeding with the count makes the same length give the same bytes every time.
		new Random(count).NextBytes(data);
		return data;
	}
}

/// <summary>
/// An FTP server on 127.0.0.1 that logs anyone in, lists nothing, resets the data
/// connection of every RETR (after 5000 bytes) and STOR, then answers 426, and answers MKD
/// with "421 closing".
/// </summary>
public class BrokenFtpServer : IDisposable
{
	readonly TcpListener control = new TcpListener(IPAddress.Loopback, 0), data = new TcpListener(IPAddress.Loopback, 0);
	public int Port { get { return ((IPEndPoint)control.LocalEndpoint).Port; } }

	public BrokenFtpServer()
	{
		control.Start();
		data.Start();
		// Each control connection is served on its own thread; Background swallows the exception
		// that ends the accept loop when Dispose stops the listener.
		Background(() => { while(true) { TcpClient client = control.AcceptTcpClient(); Background(() => Serve(client)); } });
	}

	static void Background(ThreadStart start)
	{
		new Thread(() => { try { start(); } catch(Exception) {} }) { IsBackground = true }.Start();
	}

	void Serve(TcpClient client)
	{
		using(client)
		{
			StreamReader reader = new StreamReader(client.GetStream());
			StreamWriter writer = new StreamWriter(client.GetStream());
			writer.AutoFlush = true;
			writer.Write("220 ready\r\n");
			for(string line; (line = reader.ReadLine()) != null; )
			{
				string verb = line.Split(' ')[0];
				// One shared data listener serves every transfer; PASV sends its port as high and
				// low bytes, so port 5001 becomes 19,137.
				int port = ((IPEndPoint)data.LocalEndpoint).Port;
				if(verb == "PASV")
					writer.Write("227 Entering Passive Mode (127,0,0,1," + port / 256 + "," + port % 256 + ")\r\n");
				else if(verb == "LIST" || verb == "RETR" || verb == "STOR")
				{
					Socket s = data.AcceptSocket();
					if(verb == "RETR")
						s.Send(new byte[5000]);
					if(verb != "LIST")
						s.LingerState = new LingerOption(true, 0);
					s.Close();
					writer.Write("150 opening\r\n" + (verb == "LIST" ? "226 done" : "426 transfer aborted") + "\r\n");
				}
				else
					writer.Write((verb == "USER" ? "331 password" : verb == "PASS" ? "230 in" : verb == "PWD" ? "257 \"/\"" : verb == "MKD" ? "421 closing" : "200 ok") + "\r\n");
			}
		}
	}

	public void Dispose()
	{
		control.Stop();
		data.Stop();
	}
}
