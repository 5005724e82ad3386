/*
 * Tests session handling of the FTP client against the local pyftpdlib server that the FtpServer
 * fixture shares across the class. The areas are connecting, failed logins and timeouts, dropped
 * sessions, reconnecting, and folder and file commands. Every test records the server responses
 * and connection states in the instance lists. Each client a test creates is added to sessions, so
 * Dispose releases it even after a failed assertion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using GallaVio.Net;
using Xunit;

public class FtpSessionTests : IClassFixture<FtpServer>, IDisposable
{
	readonly FtpServer server;
	readonly List<string> responses = new List<string>();
	readonly List<Ftp.ConnectionStatus> states = new List<Ftp.ConnectionStatus>();
	readonly List<Ftp> sessions = new List<Ftp>();

	public FtpSessionTests(FtpServer server)
	{
		this.server = server;
	}

	public void Dispose()
	{
		sessions.ForEach(f => f.Dispose());
	}

	/// <summary>
	/// The handlers are attached before Connect so that the login replies and the Connected state
	/// raised during Connect are captured.
	/// </summary>
	Ftp Connect()
	{
		Ftp ftp = new Ftp();
		sessions.Add(ftp);
		ftp.ServerResponse += (s, e) => responses.Add(e.Message);
		ftp.ConnectionState += (s, e) => states.Add(e.State);
		ftp.Connect("127.0.0.1", FtpServer.User, FtpServer.Password, server.Port);
		return ftp;
	}

	[Fact]
	public void Connect_Disconnect_RaisesStatesAndResponses()
	{
		Ftp ftp = Connect();
		Assert.True(ftp.IsConnected);
		Assert.Equal("/", ftp.CD);
		Assert.Contains(responses, r => r.StartsWith("230 "));
		// Besides real server replies such as 230 and 221, the client reports its own "Connecting
		// to host:port..." line through ServerResponse.
		Assert.Contains("Connecting to 127.0.0.1:" + server.Port + "...", responses);
		ftp.Disconnect();
		Assert.False(ftp.IsConnected);
		// Exactly two state changes are expected: Connected on login, then NotConnected on a clean
		// Disconnect.
		Assert.Equal(new[] { Ftp.ConnectionStatus.Connected, Ftp.ConnectionStatus.NotConnected }, states.ToArray());
		Assert.Contains(responses, r => r.StartsWith("221 "));
	}

	[Fact]
	public void Connect_ThroughPropertiesAndConstructor_Passive()
	{
		Ftp ftp = new Ftp();
		sessions.Add(ftp);
		ftp.Server = "127.0.0.1";
		ftp.Port = server.Port;
		ftp.Username = FtpServer.User;
		ftp.Password = FtpServer.Password;
		ftp.Passive = true;
		ftp.InternalMessages = false;
		ftp.ServerResponse += (s, e) => responses.Add(e.Message);
		ftp.Connect();
		Assert.True(ftp.IsConnected);
		// With InternalMessages off, the client-generated "Connecting" line is not raised.
		Assert.DoesNotContain(responses, r => r.StartsWith("Connecting"));
		// Changing Port on a connected client ends its session.
		ftp.Port = 21;
		Assert.False(ftp.IsConnected);
		// The overload with a trailing bool sets Passive and connects at once.
		sessions.Add(ftp = new Ftp("127.0.0.1", FtpServer.User, FtpServer.Password, server.Port, true));
		Assert.True(ftp.Passive && ftp.IsConnected);
		ftp.Disconnect();
	}

	[Fact]
	public void Connect_Failures_ThrowTheirMessages()
	{
		Ftp ftp = new Ftp();
		// Failures throw a plain Exception whose message carries a numeric code and a text.
		Exception e = Assert.Throws<Exception>(() => ftp.Connect("127.0.0.1", FtpServer.User, "wrong", server.Port));
		Assert.Equal("12015 - The request to connect to and login to the Ftp server failed.", e.Message);
		Assert.False(ftp.IsConnected);
		e = Assert.Throws<Exception>(() => ftp.Connect("no-such-host.invalid", "u", "p"));
		Assert.StartsWith("12007 - ", e.Message);
		Assert.Equal("No server specified", Assert.Throws<Exception>(() => new Ftp().Connect()).Message);

		// Port 0 picks a free port; the listener accepts TCP but never sends a greeting, so
		// Connect can only end through its 300 ms timeout.
		TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
		silent.Start();
		ftp.ConnectTimeOutMS = 300;
		ftp.Server = "127.0.0.1";
		ftp.Port = ((IPEndPoint)silent.LocalEndpoint).Port;
		e = Assert.Throws<Exception>(() => ftp.Connect());
		Assert.Equal("12002 - The request has timed out.", e.Message);
		Assert.False(ftp.IsConnected);
		silent.Stop();
		Assert.Throws<ArgumentException>(() => ftp.ConnectTimeOutMS = -2);
	}

	[Fact]
	public void ServerClosingTheSession_RaisesConnectionDropped()
	{
		using(BrokenFtpServer fake = new BrokenFtpServer())
		using(Ftp ftp = new Ftp())
		{
			ftp.ConnectionState += (s, e) => states.Add(e.State);
			ftp.Connect("127.0.0.1", "u", "p", fake.Port);
			// BrokenFtpServer answers MKD with 421, so the client throws 12111, marks itself
			// disconnected and raises ConnectionDropped as its last state.
			Exception error = Assert.Throws<Exception>(() => ftp.MkDir("x"));
			Assert.Equal("12111 - The connection with the server has been dropped.", error.Message);
			Assert.False(ftp.IsConnected);
			Assert.Equal(Ftp.ConnectionStatus.ConnectionDropped, states.Last());
		}
	}

	[Fact]
	public void Reconnect_ReturnsToTheFolder()
	{
		Directory.CreateDirectory(Path.Combine(server.Root, "keep"));
		Ftp ftp = Connect();
		ftp.CD = "keep";
		// Reconnect logs in again and returns to the current folder, so CD reads /keep; after
		// Disconnect, Reconnect throws.
		ftp.Reconnect();
		Assert.True(ftp.IsConnected);
		Assert.Equal("/keep", ftp.CD);
		ftp.Disconnect();
		Assert.Throws<Exception>(() => ftp.Reconnect());
	}

	[Fact]
	public void Folders_MkDir_CD_RmDir()
	{
		Ftp ftp = Connect();
		List<string> changes = new List<string>();
		ftp.RemoteDirectoryChanged += (s, a) => changes.Add(a.Path);
		ftp.MkDir("made");
		Assert.True(Directory.Exists(Path.Combine(server.Root, "made")));
		ftp.CD = "made";
		Assert.Equal("/made", ftp.CD);
		// An empty CD goes back to the root, and each change raises RemoteDirectoryChanged with
		// the new absolute path.
		ftp.CD = "";
		Assert.Equal(new[] { "/made", "/" }, changes);
		// A failed change throws the server's 550 reply and leaves CD as it was.
		Exception e = Assert.Throws<Exception>(() => ftp.CD = "missing");
		Assert.StartsWith("550 ", e.Message);
		Assert.Equal("/", ftp.CD);
		ftp.RmDir("made");
		Assert.False(Directory.Exists(Path.Combine(server.Root, "made")));
		Assert.StartsWith("550 ", Assert.Throws<Exception>(() => ftp.RmDir("made")).Message);
		ftp.Disconnect();
		Assert.Equal("Not connected.", Assert.Throws<Exception>(() => ftp.MkDir("x")).Message);
	}

	[Fact]
	public void Files_Rename_Delete_SendCommand()
	{
		File.WriteAllText(Path.Combine(server.Root, "old.txt"), "data");
		Ftp ftp = Connect();
		ftp.Rename("old.txt", "new.txt");
		Assert.True(File.Exists(Path.Combine(server.Root, "new.txt")));
		ftp.Delete("new.txt");
		Assert.False(File.Exists(Path.Combine(server.Root, "new.txt")));
		Assert.StartsWith("550 ", Assert.Throws<Exception>(() => ftp.Delete("new.txt")).Message);
		responses.Clear();
		// SendCommand sends the raw command; the reply goes to ServerResponse, and an error reply
		// throws.
		ftp.SendCommand("NOOP");
		Assert.Contains(responses, r => r.StartsWith("200 "));
		Assert.Throws<Exception>(() => ftp.SendCommand("BOGUS"));
		ftp.Disconnect();
	}
}
