/*
 * Checks the network helpers on this machine: resolving localhost and a reserved .invalid name,
 * pinging loopback, and InternetConnected against whether any non-loopback interface has a unicast
 * address.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using GallaVio.Net;
using Xunit;

public class NetUtilsTests
{
	[Fact]
	public void GetIPAddress_ResolvesLocalhostAndRejectsUnknownNames()
	{
		NetUtils utils = new NetUtils();
		Assert.Equal("127.0.0.1", utils.GetIPAddress("localhost"));
		Assert.Equal(Dns.GetHostName(), utils.GetLocalHostName());
		// ThrowsAny also accepts derived types; only the message is fixed.
		Exception e = Assert.ThrowsAny<Exception>(() => utils.GetIPAddress("no-such-host.invalid"));
		Assert.Equal("Could not resolve hostname 'no-such-host.invalid'", e.Message);
	}

	[Fact]
	public void Ping_Loopback_ReturnsElapsedTime()
	{
		Assert.True(new NetUtils().Ping("127.0.0.1") >= 0);
	}

	[Fact]
	public void InternetConnected_AnswersFromTheInterfaces()
	{
		bool expected = NetworkInterface.GetAllNetworkInterfaces().Any(n =>
			n.NetworkInterfaceType != NetworkInterfaceType.Loopback
			&& n.GetIPProperties().UnicastAddresses.Count > 0);
		Assert.Equal(expected, new NetUtils().InternetConnected());
	}
}
