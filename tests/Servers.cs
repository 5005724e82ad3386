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
		process.BeginErrorReadLine();
		process.BeginOutputReadLine();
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
		new Random(count).NextBytes(data);
		return data;
	}
}
