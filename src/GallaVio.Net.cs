/*
 * Gives network helpers and an FTP bridge into the WebRequest model. NetUtils resolves host names,
 * asks wininet whether a connection exists, and times an ICMP echo by building, checksumming and
 * sending a raw packet. FtpWebRequest owns an Ftp instance: credentials and an optional in-memory
 * upload buffer are gathered first, then GetResponse connects and either uploads that buffer or
 * has FtpWebResponse download the URI path into memory. FtpWebResponse.Close disconnects that same
 * Ftp instance, and most other WebRequest and WebResponse members throw NotSupportedException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Drawing.Design;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GallaVio.Net 
{
	public sealed class NetUtils
	{
		/// <summary>
		/// InternetConnected calls this with a zeroed flags word and ignores the flags written
		/// back.
		/// </summary>
		[DllImport("wininet.dll", SetLastError = true)]
		static extern bool InternetGetConnectedState(ref Int32 lpdwFlags, Int32 dwReserved);

		/// <summary>
		/// Returns the first resolved address as text; any failure, including an empty address
		/// list, becomes a generic Exception naming the host, and the original exception is
		/// dropped.
		/// </summary>
		public string GetIPAddress([Description("The host to get the IP address of.")] string hostName)
		{
			try
			{
				IPHostEntry hostEntry = Dns.GetHostByName(hostName);
				System.Net.IPAddress ip = hostEntry.AddressList[0];
				return(ip.ToString());
			}
			catch 
			{
				throw new Exception("Could not resolve hostname '" + hostName + "'");
			}
		}

		public string GetLocalHostName()
		{
			return(Dns.GetHostName());
		}

		public bool InternetConnected()
		{
			Int32 i = 0;
			return InternetGetConnectedState(ref i, 0);
		}

		/// <summary>
		/// Sends one ICMP echo request over a raw socket and returns the TickCount milliseconds
		/// until the first datagram of any size arrives; the datagram is not matched against the
		/// request.
		/// </summary>
		public int Ping([Description("The host to ping.")] string hostName)
		{
			int size=0, poll_time=0;
			Socket r=new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp);
			// A receive waits at most the 1000 ms limit, so a host that never replies times out.
			r.ReceiveTimeout=1000;

			// The first resolved address is the target; port 0 is used because ICMP has no ports.
			IPHostEntry hostEntry = Dns.GetHostByName(hostName);
			IPEndPoint ep=new IPEndPoint(hostEntry.AddressList[0],0);
			EndPoint tmpep=ep;
			IPHostEntry localHostEntry = Dns.GetHostByName(Dns.GetHostName());
			IPEndPoint localEp=new IPEndPoint(localHostEntry.AddressList[0],0);
			// fromEp only seeds ReceiveFrom's ref argument, which replaces it with the sender's
			// endpoint.
			EndPoint fromEp=localEp;
			int packetsize=0;

			IcmpPacket packet = new IcmpPacket();

			// ICMP_ECHO with code 0 is an echo request.
			packet.Type=ICMP_ECHO;
			packet.SubCode=0;
			// The checksum field must be zero while the checksum is computed; the packet is then
			// serialised again with the result.
			packet.CheckSum=UInt16.Parse("0");
			packet.Identifier=UInt16.Parse("45");
			packet.SequenceNumber=UInt16.Parse("0");

			int PingData=32;
			packet.Data = new Byte[PingData];
			#region
			for(int i=0; i<PingData; i++)
				packet.Data[i]=35;
			#endregion

			// 32 payload bytes plus the 8-byte header give a packetsize of 40.
			packetsize=PingData+8;

			Byte[] buffer=new Byte[packetsize];
			// This first serialisation only feeds the checksum; its buffer is not sent.
			int ret = SerialiseForPing(packet, buffer, packetsize, PingData);
			if(ret == -1)
				throw new Exception("Could not make icmp packet");

			Double double_length = Convert.ToDouble(ret);
			Double dtemp = Math.Ceiling(double_length/2);
			// The word count is the byte count halved and rounded up: 40 bytes give 20 words.
			int cksum_buffer_length = Convert.ToInt32(dtemp);
			UInt16[] cksum_buffer = new UInt16[cksum_buffer_length];

			int icmp_header_buffer_index=0;
			#region
			for(int i=0; i<cksum_buffer_length; i++)
			{
				cksum_buffer[i] = BitConverter.ToUInt16(buffer,icmp_header_buffer_index);
				icmp_header_buffer_index += 2;
			}
			#endregion
			UInt16 u_cksum = checksum(cksum_buffer,cksum_buffer_length);
			packet.CheckSum=u_cksum;

			Byte[] sendbuf=new Byte[packetsize];
			ret=SerialiseForPing(packet, sendbuf, packetsize, PingData);
			if(ret == -1)
				throw new Exception("Could not make icmp packet");

			// The start tick is taken just before SendTo, so the measured time includes the send.
			poll_time=System.Environment.TickCount;
			if((size=r.SendTo(sendbuf, packetsize, SocketFlags.None, tmpep))==SOCKET_ERROR)
				throw new Exception("Could not send icmp packet");

			Byte[] from_buffer=new Byte[256];

			size=0;
			bool replied=false;
			int elapsedTime=0;
			while(!replied)
			{
				try
				{
					// A receive that exceeds ReceiveTimeout raises SocketException, which is
					// mapped to zero bytes so the elapsed check below runs.
					size=r.ReceiveFrom(from_buffer,256,SocketFlags.None,ref fromEp);
				}
				catch(SocketException)
				{
					size=0;
				}
				if(size==SOCKET_ERROR)
				{
					poll_time=0;
					throw new Exception("Host not responding");
				}
				if(size>0)
				{
					// poll_time changes from the start tick to the elapsed time: a start of 5000
					// and a current tick of 5023 give 23.
					poll_time=System.Environment.TickCount - poll_time;
					replied=true;
					break;
				}
				elapsedTime=System.Environment.TickCount-poll_time;
				// The 1000 ms limit is checked only after a receive that returned zero bytes or
				// timed out.
				if(elapsedTime>1000) // Timeout
				{
					poll_time = 0;
					r.Close();
					throw new Exception("Host timed out");
				}
			}
			r.Close();
			return poll_time;
		}

		/// <summary>
		/// Fields appear in header order; SerialiseForPing writes them as 1+1+2+2+2 = 8 bytes
		/// before Data.
		/// </summary>
		private class IcmpPacket 
		{
			public byte Type;
			public byte SubCode;
			public UInt16 CheckSum;
			public UInt16 Identifier;  
			public UInt16 SequenceNumber;
			public byte[] Data;
		}

		/// <summary>
		/// Copies the fields into Buffer in header order, with multi-byte fields in BitConverter's
		/// machine byte order, and returns the byte count, or -1 when it differs from PacketSize.
		/// </summary>
		private static int SerialiseForPing(IcmpPacket packet,Byte[] Buffer,int PacketSize, int PingData)
		{
			int tmp_count = 0;

			Byte[] b_type = new Byte[1];
				
			b_type[0] = packet.Type;

			Byte[] b_code = new Byte[1];
			b_code[0] = packet.SubCode;
			Byte[] b_cksum = BitConverter.GetBytes(packet.CheckSum);
			Byte[] b_id = BitConverter.GetBytes(packet.Identifier);
			Byte[] b_seq = BitConverter.GetBytes(packet.SequenceNumber);

			Array.Copy(b_type,0,Buffer,tmp_count,b_type.Length);
			tmp_count += b_type.Length;
			Array.Copy(b_code,0,Buffer,tmp_count,b_code.Length);
			tmp_count += b_code.Length;
			Array.Copy(b_cksum,0,Buffer,tmp_count,b_cksum.Length);
			tmp_count += b_cksum.Length;
			Array.Copy(b_id,0,Buffer,tmp_count,b_id.Length);
			tmp_count += b_id.Length;
			Array.Copy(b_seq,0,Buffer,tmp_count,b_seq.Length);
			tmp_count += b_seq.Length;
			Array.Copy(packet.Data,0,Buffer,tmp_count,PingData);
			tmp_count += PingData;

			if(tmp_count != PacketSize)
				return -1;

			return tmp_count;
		}

		/// <summary>
		/// Adds the first size words into an int, folds the carries back into 16 bits, and returns
		/// the one's complement.
		/// </summary>
		private static UInt16 checksum(UInt16[] buffer, int size) 
		{
			int cksum = 0;
			int counter = 0;

			while(size > 0)
			{
				cksum += Convert.ToInt32(buffer[counter]);
				counter++;
				size--;
			}

			cksum = (cksum >> 16) + (cksum & 0xffff);

			// The first fold can itself carry: 0x2FFFF folds to 0x10001, this line makes it
			// 0x10002, and the UInt16 cast keeps 0x0002, so the complement returned is 0xFFFD.
			cksum += (cksum >>16);
			return (UInt16)(~cksum);
		}

		#region Constants
		/// <summary>
		/// Compared against the value SendTo returns.
		/// </summary>
		private const int SOCKET_ERROR = -1;
		private const int ICMP_ECHO     =     8;
		#endregion

	}

	/// <summary>
	/// Provides a WebRequest object for FTP transfers.
	/// </summary>
	public sealed class FtpWebRequest : WebRequest
	{
		internal Uri uri;
		/// <summary>
		/// Shared with FtpWebResponse, which downloads through it and disconnects it in Close.
		/// </summary>
		internal Ftp ftp;
		/// <summary>
		/// Created lazily by GetRequestStream; whether it exists when GetResponse runs decides
		/// between upload and download.
		/// </summary>
		internal MemoryStream upStream;

		internal ICredentials credentials;

		/// <summary>
		/// Throws NotSupportedException when the new Ftp reports IsFullVersion false; the port is
		/// copied only when non-zero, so otherwise Ftp keeps its own.
		/// </summary>
		public FtpWebRequest(Uri uri) 
		{
			ftp = new Ftp();
			if(!ftp.IsFullVersion)
				throw new NotSupportedException("Stream transfers are not available in the Free Version of this component.");
			this.uri = uri;
			ftp.Server = this.uri.Host;
			if(this.uri.Port != 0)
				ftp.Port = this.uri.Port;
		}

		/// <summary>
		/// Like the other unsupported members here, both accessors throw NotSupportedException.
		/// </summary>
		public override string ConnectionGroupName 
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override long ContentLength 
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override string ContentType 
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override ICredentials Credentials 
		{
			get
			{
				return(credentials);
			}
			set
			{
				credentials = value;
			}
		}

		public override WebHeaderCollection Headers 
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override string Method 
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override bool PreAuthenticate 
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override IWebProxy Proxy 
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override System.Uri RequestUri 
		{
			get
			{
				return(uri);
			}
		}

		/// <summary>
		/// Maps only onto the Ftp connect timeout, not the transfer.
		/// </summary>
		public override int Timeout 
		{
			get
			{
				return (ftp.ConnectTimeOutMS);
			}
			set
			{
				ftp.ConnectTimeOutMS = value;
			}
		}

		public override void Abort() 
		{
			throw new NotSupportedException();
		}

		public override IAsyncResult BeginGetRequestStream(AsyncCallback callback, object state) 
		{
			throw new NotSupportedException();
		}

		public override Stream EndGetRequestStream(IAsyncResult asyncResult) 
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Every call returns the same buffer; nothing is sent until GetResponse.
		/// </summary>
		public override Stream GetRequestStream() 
		{
			if(upStream == null)
				upStream = new MemoryStream();
			return(upStream);
		}

		public override IAsyncResult BeginGetResponse(AsyncCallback callback, object state) 
		{
			throw new NotSupportedException();
		}

		public override WebResponse EndGetResponse(IAsyncResult asyncResult) 
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Credentials are looked up for "Basic", then "", then null, and the first non-null result
		/// wins; the empty-value defaults apply only when Credentials was set.
		/// </summary>
		public override WebResponse GetResponse() 
		{
			if(credentials != null) 
			{
				NetworkCredential credential = credentials.GetCredential(uri, "Basic");
				if(credential == null) 
					credential = credentials.GetCredential(uri, "");
				if(credential == null) 
					credential = credentials.GetCredential(uri, null);
				if(credential != null) 
				{
					ftp.Username = credential.UserName;
					ftp.Password = credential.Password;
				}
				if(ftp.Username == null || ftp.Username == "") 
					ftp.Username = "anonymous";
				if(ftp.Password == null || ftp.Password == "") 
					ftp.Password = "User@";
			}

			// The connection must be open before either PutFile or the download in the
			// FtpWebResponse constructor.
			ftp.Connect();
			if(upStream != null) 
			{
				// An empty upload stream connects but transfers nothing, and its response carries
				// no stream.
				// The caller closes the request stream before GetResponse; ToArray still reads it.
				byte[] upload = upStream.ToArray();
				if(upload.Length > 0)
					ftp.PutFile(new MemoryStream(upload), uri.AbsolutePath);
				return new FtpWebResponse(this, false);
			}
			else
				return new FtpWebResponse(this, true);
		}
	}

	/// <summary>
	/// Provides a WebResponse object for FTP responses.
	/// </summary>
	public sealed class FtpWebResponse : WebResponse
	{
		private Stream stream;
		private FtpWebRequest request;

		/// <summary>
		/// For a download, the remote file is copied into a fresh MemoryStream that is rewound to
		/// position 0 so readers start at its beginning; otherwise stream stays null.
		/// </summary>
		public FtpWebResponse(FtpWebRequest request, bool download) 
		{
			this.request = request;
			if(download) 
			{
				stream = new MemoryStream();
				stream.SetLength(0);
				this.request.ftp.GetFile(ResponseUri.AbsolutePath, stream);
				stream.Position = 0;
			}
		}

		public override long ContentLength 
		{
			get
			{
				throw new NotSupportedException();
			}
			set 
			{
				throw new NotSupportedException();
			}
		}

		public override string ContentType 
		{
			get 
			{
				throw new NotSupportedException();
			}
			set 
			{
				throw new NotSupportedException();
			}
		}

		public override WebHeaderCollection Headers 
		{
			get 
			{
				throw new NotSupportedException();
			}
		}

		public override Uri ResponseUri 
		{
			get
			{
				return(request.RequestUri);
			}
		}

		/// <summary>
		/// Disconnects the Ftp for uploads too; a second call skips the stream but disconnects
		/// again.
		/// </summary>
		public override void Close() 
		{
			if(stream != null) 
			{
				stream.Close();
				stream = null;
			}
			request.ftp.Disconnect();
		}

		/// <summary>
		/// Returns null for upload responses.
		/// </summary>
		public override Stream GetResponseStream() 
		{
			return(stream);
		}
	}

	/// <summary>
	/// Class responsible for registering and creating instances of FtpWebRequest.
	/// </summary>
	public sealed class FtpWebRequestCreator : IWebRequestCreate 
	{

		/// <summary>
		/// Each Uri gets a new FtpWebRequest and so a new Ftp instance; an instance of this class
		/// can be registered with WebRequest.RegisterPrefix.
		/// </summary>
		public WebRequest Create(Uri uri) 
		{
			return(new FtpWebRequest(uri));
		}
	}

}
