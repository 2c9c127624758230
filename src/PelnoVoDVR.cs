using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;

//========================================================
namespace PelnoVo
{
//========================================================

class PelnoVoDVR
:
	PelnoVoEncoder
{
//========================================================
	private int m_encoderUdpPort;
	private bool m_encoderUseUdp;
	private bool m_isDVRremote;

	// Class Properties -------------------------------
	private string m_remoteBasePath = "";
	private string m_localBasePath = "";

	// Class Functions --------------------------------
	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern string mnapi_version();

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_set_callback( int winHandle, int winEvent );

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_shutdown();

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_getlasterror();

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_getmsg_handle( int a_msgid ); 

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_getmsg_event( int a_msgid ); 

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_debugmode( int a_mode );

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_sleep( int a_timeMilliSecs );

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_time2str( int timeVal, StringBuilder buffer );

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_tic2str( int timeVal, StringBuilder buffer );

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_gettime();

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_ping( string ipAddres, int port, int timeOut );

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_open_udplistener( int port, int hWnd, int msgId);

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_udplisten_reply( int hTcp, string szMsg);

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern string mnapi_udplisten_getdata( int hTcp);

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_open_udpQlistener( int port, int hWnd, int msgId);

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_udpQlisten_reply( int hTcp, int qIndex, string szMsg);

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern string mnapi_udpQlisten_getdata( int hTcp, ref int pQindex);

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_udp_open();

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_udp_openEx( string HostName, int PortNo );

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_udp_close( int hSdk );

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_udp_parse( int hSdk, string szCmdResult );

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_send_udpcmd(string HostName, string szCmd,int wTimeOut,StringBuilder szRval);

	[DllImport("mnetsdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mnapi_send_udpcmdEx(string HostName, int PortNo, string szCmd,int wTimeOut,StringBuilder szRval);

	[DllImport("mp4sdk.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern int mp4api_templateEval([MarshalAs(UnmanagedType.LPStr)] string pTemplate,
									   			  [MarshalAs(UnmanagedType.LPStr)] string pFileExtension,
									   			   int fileNumber,
									   			   [MarshalAs(UnmanagedType.LPStr)] StringBuilder pFileName);


	[DllImport("user32.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern IntPtr SendMessage(IntPtr hWnd , uint Msg , IntPtr wParam , IntPtr lParam );

	[DllImport("user32.dll")]
	[SuppressUnmanagedCodeSecurity]
	private static extern IntPtr PostMessage(IntPtr hWnd , uint Msg , IntPtr wParam , IntPtr lParam );


	// Class Methods ------------------------------
	public PelnoVoDVR( int appHandle, int msgID, int useWinMsg, int udpPort )
	:
		base( appHandle, msgID, 0, 0 )
	{
//			Overview:
//				Constructor that should be called to create the
//				specialized LWF object
//		
//			Specification:
//				1.	Record SDK version string
//		
//				2.	Record encoder type
//		
//				3.	Record encoder type
//		
//				4.	Record encoder IP Address, Username & Password
//		
//				5.	Record encoder UDP Port
//		
//				6.	Store Media Type being managed in this LWF
//		
//			Inputs:
//				(appHandle)			window handle of parent
//				(msgID)				windows message ID for messages senmd back to parent window
//				(useWinMsg)			use windows messages for recording in the window instead of udp
//				(udpPort)			port number to use for listening to the recording in the window
//		

													// 1.	Record SDK version string
		m_version		= "PelnoVoDVRi,1.0";
		m_type			= "DVRi";			// 2.	Record encoder type
		m_mediaType		= "mpg";			// 3.	Record encoder type
		m_mediaCodec	= "MP2";			// 6.	Store Media Type being managed in this LWF
		m_encoderIP		= "127.0.0.1";		// 4.	Record encoder IP Address, Username & Password
		m_encoderUser	= "";				//		. . .
		m_encoderPwd	= "";				//		. . .

		// m_encoderCmd is the UDP port used both for mnapi_udp_openEx and as the destination of
		// every command.
		m_encoderCmd	= 1259;				// 7.	UDP port number to use for MCL send/receive

		// Returns true when a window whose title starts with one of the known prefixes is running
		// on this machine, meaning the DVR is local. This value is cached, and Open recomputes it.
		if( _check4DVR() )
		{
			m_isDVRremote = false;
		}
		else
		{
			m_isDVRremote = true;
		}

		// A zero means replies are signalled over UDP on udpPort. Otherwise the port is cleared
		// and Open skips the signal udp step.
		if( useWinMsg == 0 )
		{
			m_encoderUseUdp = true;
			m_encoderUdpPort = udpPort;	// 5.	Record encoder UDP Port
		}
		else
		{
			m_encoderUdpPort = 0;	// 5.	Record encoder UDP Port
			m_encoderUseUdp = false;
		}
	}

	//========================================================
	~PelnoVoDVR()
	{
		// The finalizer runs Close only while both handles are nonzero, which sends encoder
		// commands from the finalizer thread.
		if( m_hSdk != 0 )
		{
			if( m_encoderHandle != 0 )
			{
				Close();
			}
			m_hSdk = 0;
		}
	}

	//========================================================

	public override string Version
	{
		get
		{
			return "1.0";
		}
	}

	//========================================================
	public override void Shutdown()
	{
		// Only the handle fields are reset here; no command is sent to the encoder.
		if( m_hSdk != 0 )
		{
			if( m_encoderHandle != 0 )
			{
				m_encoderHandle = 0;
			}
			m_hSdk = 0;
		}
	}

	//========================================================
	private string SendMediaNET( string szCommand )
	{
	// 1500 ms is the default reply timeout for commands.
	return SendMediaNETex( szCommand, 1500 );
	}
	
	private string SendMediaNET( string szCommand, int timeOutMilliSeconds )
	{
		return SendMediaNETex( szCommand, timeOutMilliSeconds );
	}
	
	//--------------------------------------------------------
	private string SendMediaNETex_DLL( string szCommand, int timeOutMilliSeconds )
	{
		StringBuilder	szResponse;
		string			szResult;

		szResponse = new StringBuilder(4096);
		// Reads the reply into a 4096-character buffer and strips a trailing CR/LF. With no open
		// handle nothing is sent and the result is empty.
		if( m_encoderHandle != 0 )
		{
			mnapi_send_udpcmdEx( m_encoderIP, m_encoderCmd, szCommand, timeOutMilliSeconds, szResponse );
			szResult =  szResponse.ToString();
			szResult = szResult.TrimEnd(new Char[]{'\r','\n'});
			return szResult;
		}
		return("");
	}

	//--------------------------------------------------------
	private string SendMediaNETex( string szCommand, int timeOutMilliSeconds )
	{
		Byte[]			 inputBuffer;
		Byte[]			 receiveBytes;
		IPEndPoint		 Destination;
		IPEndPoint		 Sender;
		UdpClient		 UDPClient;
		IPHostEntry		 ipHostEntry;
		IPAddress		 ipAddress;
		string			 szResult;
		
		// Nothing is sent while the handle is zero, and callers then see an empty reply.
		if( m_encoderHandle != 0 )
		{
			// Encoding.ASCII turns any non-ASCII character into '?', so paths with such characters
			// reach the encoder altered.
			inputBuffer = System.Text.Encoding.ASCII.GetBytes( szCommand );

			Sender = new IPEndPoint(IPAddress.Any, 0);

			// The lookup sits outside the try, so a resolution failure propagates to the caller
			// instead of returning an empty string. Only the first resolved address is used.
			ipHostEntry = Dns.GetHostEntry(m_encoderIP);
			ipAddress   = ipHostEntry.AddressList[0];
			Destination = new IPEndPoint( ipAddress, m_encoderCmd );

			UDPClient = new UdpClient(AddressFamily.InterNetwork);
			// When no reply arrives within the timeout, Receive throws a SocketException. The
			// catch below turns that into an empty string, which callers treat as no response.
			UDPClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeOutMilliSeconds); // timeout the recieve after the given time

			try
			{
				// Connecting a UDP client makes it accept datagrams only from Destination, so
				// stray packets on the ephemeral port are ignored.
				UDPClient.Connect( Destination );
				UDPClient.Send( inputBuffer, inputBuffer.Length );
				receiveBytes = UDPClient.Receive(ref Sender);
			}
			catch
			{
				UDPClient.Close();
				return "";
			}

			szResult = System.Text.Encoding.ASCII.GetString( receiveBytes );
			// Replies are matched against exact strings such as "CINSP: RECORD ok", so trailing CR
			// and NUL must be stripped. A trailing LF is not removed on this path, unlike the DLL
			// path.
			szResult = szResult.TrimEnd(new Char[]{'\r','\0'});

			UDPClient.Close();

			
			return szResult;
		}
		return("");
	}

	//--------------------------------------------------------
	private bool _isDVR_remote( bool forceCheck )
	{
	if( forceCheck )
		{
		// Without forceCheck the cached value is returned and no process scan happens. Open forces
		// the scan once, and later calls reuse that result.
		m_isDVRremote = !_check4DVR();
		}
	return( m_isDVRremote );
	}

	//--------------------------------------------------------
	private bool _check4DVR()
	{
		Process		[] aProcesses;
		string		 sTitle;
		string		 sPrefix = "PelnoVo Marine - Digital Video Inspector";
		string		 sPrefixHD = "PelnoVo Marine : DVRiHD";
		string		 sPrefixPVR = "PelnoVo Marine : XOPS";

		aProcesses = Process.GetProcesses();
		foreach( Process pProcess in aProcesses )
		{
			sTitle = pProcess.MainWindowTitle;
			// The length check keeps Substring in range. Together the two steps are an exact,
			// case-sensitive prefix test. Processes without a main window have an empty title and
			// never match.
			if( sTitle.Length >= sPrefix.Length )
			{
				if( sTitle.Substring( 0, sPrefix.Length ) == sPrefix )
				{
				return( true );
				}
			}
			if( sTitle.Length >= sPrefixHD.Length )
			{
				if( sTitle.Substring( 0, sPrefixHD.Length ) == sPrefixHD )
				{
				return( true );
				}
			}
			if( sTitle.Length >= sPrefixPVR.Length )
			{
				if( sTitle.Substring( 0, sPrefixPVR.Length ) == sPrefixPVR )
				{
				return( true );
				}
			}
		}
		return( false );
	}

	//--------------------------------------------------------
	/// <summary>ToFileTime() is a shortlived filename</summary>
	/// <remarks>
	///   This function will attempt to get the most accurate filename
	///   it can from the Encoder. This was a minor overhead so will
	///   reduce the frequenct at which it is done
	///   When Timecode is <b>required</b>, other properties
	///   may not be available
	/// </remarks>
	public override string fileName
	{
		get
		{
			long lTime = DateTime.Now.ToFileTime()/c_FileTimeMultipler;
			string sCommand;
			string sAttr, sValue;
			string sResponse;
			
			// The query runs at most once per c_FileTimeMultipler file-time ticks (100 ns each),
			// or at once if no name is cached yet. The query time is stamped before sending, so a
			// failed or short reply still holds off the next query until the period rolls over.
			if(( lTime > m_recLastQueryTime )||( m_fileName == "" ))
			{
				sAttr = "";
				sValue = "";
				m_recLastQueryTime = lTime;

				// do them all for future use
				sCommand	= "get store_now";
				sResponse = SendMediaNET( sCommand );
				// Replies of 30 characters or fewer are ignored and the cached name and timecode
				// are kept.
				if( sResponse.Length > 30 )
				{
					// Two tokens are taken off the front of the reply. The second is split as an
					// attribute=value pair carrying the timecode, and the remainder of sResponse
					// supplies the file path.
					sCommand = PelnoVoTools.f_getarg1( ref sResponse );
					sCommand = PelnoVoTools.f_getarg1( ref sResponse );
					PelnoVoTools.f_pop_atrval( sCommand, ref sAttr, ref sValue );
					// should be timecode
					try{m_Timecode = Convert.ToDouble(sValue);}
					catch
					{
						m_Timecode = 0;
					}
					PelnoVoTools.f_pop_atrval( sResponse, ref sAttr, ref sValue );
					// Only the base name is cached; the directory part of the encoder's path is
					// dropped.
					m_fileName = PelnoVoTools.basename( sValue );
				}
			}
			return( m_fileName );
		}
	}

	//--------------------------------------------------------
	/// <summary>ToFileTime() is a shortlived filename</summary>
	/// <remarks>
	///   This function will rationalise the supplied template replacing
	///   all % placeholders with the actual values the last time an
	///   encoder instance was opened
	///   Will not include a file extension
	///   When Timecode is known, other properties may not be updated
	/// </remarks>
	public override string guessFilename( string asTemplate )
	{
		// this will only work for DVRs if there is something recording the input
		// In which case, we will never enter but "FILENAME FROM ENCODER" mode

								// 1.	Copy input and exit
		return( asTemplate );
	}

	//--------------------------------------------------------
	/// <summary>ToFileTime() is a shortlived timecode</summary>
	/// <remarks>
	///   This function will attempt to get the most accurate timecode
	///   it can from the Encoder. This was a minor overhead so will
	///   reduce the frequenct at which it is done
	///   When Timecode is <b>required</b>, other properties
	///   may not be available
	/// </remarks>
	public override double recTimecode
	{
		get
		{
			long lTime = DateTime.Now.ToFileTime()/c_FileTimeMultipler;
			string sCommand;
			string sAttr, sValue;
			string sResponse;
			
			if( lTime > m_recLastQueryTime )
			{
				sAttr = "";
				sValue = "";

				// do them all for future use
				sCommand	= "get store_now";
				sResponse = SendMediaNET( sCommand );
				if( sResponse.Length > 30 )
				{
					// Unlike fileName, the query time is stamped only after a usable reply, so a
					// failed query is retried on the very next read.
					m_recLastQueryTime = lTime;
					sCommand = PelnoVoTools.f_getarg1( ref sResponse );
					sCommand = PelnoVoTools.f_getarg1( ref sResponse );
					PelnoVoTools.f_pop_atrval( sCommand, ref sAttr, ref sValue );
					// should be timecode
					try{m_Timecode = Convert.ToDouble(sValue);}
					catch
					{
						m_Timecode = 0;
					}

					PelnoVoTools.f_pop_atrval( sResponse, ref sAttr, ref sValue );
					m_fileName = PelnoVoTools.basename( sValue );
				}
			}
			return( m_Timecode );
		}
		set
		{
			// as a rule remove precision from os time
			if( m_Timecode > value )
			{
				// not allowed to go backwards!
				// treat as a refresh
				// Guard agains shared time values
				m_Timecode = value;
			}
			else
			{
				// increasing timecode not a problem
				m_recLastQueryTime = DateTime.Now.ToFileTime()/c_FileTimeMultipler;
				m_Timecode = value;
			}
		}
	}

	//========================================================
	/// <summary>blackboxTimecode - add/modulate the blackbox timecode </summary>
	public override double blackboxTimecode
	{
		set
		{
			// The first set marks the blackbox as open and recording without sending bbstart, so
			// BlackBoxRecord will then report already active.
			if( m_blackboxEncoderHandle == 0 )
			{
				m_blackboxEncoderHandle = 1;
				ib_isBlackboxRecording = true;
			}

			// capt network time when this changes
			m_bbLastQueryTime = DateTime.Now.ToFileTime()/c_FileTimeMultipler;
			m_bbTimecode = value;
			// The start is back-computed as now minus the timecode, in the same units as
			// c_UnixTimeOffset and c_FileTimeMultipler. For example, now = 1000 and timecode = 250
			// gives a start of 750. The timecode's fraction is dropped by the int cast.
			m_bbStartTime = (int)((DateTime.Now.ToFileTimeUtc() - c_UnixTimeOffset)/c_FileTimeMultipler) - (int)m_bbTimecode;
		}
	}

	//========================================================
	public override int previewRedraw( int wHnd )
	{
		// Zeroing the handle first guarantees the setter sees a change, so the preview command is
		// re-sent even when wHnd equals the current handle.
		m_w1Hnd = 0;
		previewHwnd = wHnd;
		return( wHnd );
	}

	//========================================================
	/// <summary> window and preview handle</summary>
	/// <remarks>Getter and Setter Property </remarks>
	public override int previewHwnd
	{
		get
		{
			// then this reference is valid window handle
			return( m_w1Hnd );
		}

		set
		{
			// Setting the same handle again sends nothing and reports success.
			if( m_w1Hnd != value )
			{
				m_w1Hnd = value;
				if( m_encoderHandle != 0 )
				{
					string sCommand, sResponse;
					// Uses the cached local/remote state. A remote DVR gets "preview emulate", and
					// a local one gets the window handle with a shorter 500 ms timeout.
					if( _isDVR_remote( false ))
					{
						sCommand = "preview emulate";
						sResponse = SendMediaNET( sCommand );
					}
					else
					{
						sCommand = "preview " + m_w1Hnd.ToString();
						sResponse = SendMediaNET( sCommand, 500 );
					}
					switch( sResponse )
					{
					case "CINSP: set preview REMOTE OK":
						m_errMessage = "Encoder Open OK";
						m_errCode = 0;
						break;
					case "CINSP: set preview LOCAL OK":
						m_errMessage = "Encoder Open OK : PreviewDisabled";
						m_errCode = PelnoVoEncoderErrorCode.E_NOPREVIEW;
						break;
					case "CINSP: set preview FAILED":
						m_errMessage = "Encoder Open OK : PreviewFailed";
						m_errCode = PelnoVoEncoderErrorCode.E_NOPREVIEW;
						break;
					default:
						m_errMessage = "No Response";
						m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
						break;
					}
				}
				else
				{
					m_errMessage = "Not Open";
					m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
				}
			}
			else
			{
				m_errMessage = "Encoder Preview AlreadyOpen";
				m_errCode = 0;
			}
		}
	}

	//==================================================
	/// <summary>Open - Opens the Encoder</summary>
	/// <remarks>
	/// The referenced encoder will be opened. It may fail if the encoder
	/// does not respond or refuses the preview.
	/// </remarks>
	public override bool Open()
	{
		string sCommand = "";
		string sResponse = "";

		if( m_hSdk == 0 )
			{
			// Note: this does not initialise ports
			// The port management is not required by DVRs
			m_hSdk = 1;
			m_encoderHandle = 0;
			}
		
		if( m_hSdk != 0 )
		{
			if( m_encoderHandle == 0 )
			{
				// Action 1 - Check Encoder is Alive
				if( PelnoVoLanProbe.ping( m_encoderIP ))
				{
					// Action 1 - Open IP Connection
					m_encoderHandle = mnapi_udp_openEx( m_encoderIP, m_encoderCmd );
					// A zero from mnapi_udp_openEx is replaced with 1. Every send is gated on a
					// nonzero handle, and SendMediaNETex opens its own socket rather than using
					// this handle.
					if( m_encoderHandle == 0 )
					{
						// 0 Supresses use- use shared
						m_encoderHandle = 1;
					}
					if( m_encoderHandle != 0 )
					{
						// Action 2 - Check Encoder Media type
						sCommand = "get mediaType";
						// 200 ms timeout. An empty or unrecognised reply falls through to mpg/MP2
						// rather than failing the open.
						sResponse = SendMediaNET( sCommand, 200 );
						switch( sResponse )
						{
						case "CINSP: mediaType=asf":
							m_mediaType = "asf";
							m_mediaCodec = "H264";
							break;
						case "CINSP: mediaType=avi":
							m_mediaType = "avi";
							m_mediaCodec = "MP4";
							break;
						case "CINSP: mediaType=mp4":
							m_mediaType = "mp4";
							m_mediaCodec = "H264";
							break;
						case "CINSP: mediaType=ts":
							m_mediaType = "ts";
							m_mediaCodec = "H264";
							break;
						case "CINSP: mediaType=mpg":
						default:
							m_mediaType = "mpg";
							m_mediaCodec = "MP2";
							break;
						}
				
						// Action 3 - Redirect Preview		
						if( _isDVR_remote( true ))
						{
							// Method 1 - Remote DVR
							sCommand = "preview emulate";
							sResponse = SendMediaNET( sCommand );
						}
						else
						{
							// Method 2 - Local DVR
							sCommand = "preview " + m_w1Hnd.ToString();
							sResponse = SendMediaNET( sCommand, 200 );
						}
						// Here LOCAL OK and FAILED count as an open failure, whereas the
						// previewHwnd setter accepts them with E_NOPREVIEW. Every failure path
						// closes and zeroes the handle, so Open can be called again.
						switch( sResponse )
						{
						case "CINSP: set preview REMOTE OK":
							m_errMessage = "Encoder Open OK";
							m_errCode = 0;
							break;
						case "CINSP: set preview LOCAL OK":
							m_errMessage = "Encoder GetPreview(" + m_w1Hnd.ToString() + ") Refused";
							m_errCode = PelnoVoEncoderErrorCode.E_NOPREVIEW;
							mnapi_udp_close( m_encoderHandle );
							m_encoderHandle = 0;
							return( false );
						case "CINSP: set preview FAILED":
							m_errMessage = "Encoder GetPreview Failed";
							m_errCode = PelnoVoEncoderErrorCode.E_NOPREVIEW;
							mnapi_udp_close( m_encoderHandle );
							m_encoderHandle = 0;
							return( false );
						default:
							// A non-empty unmatched reply is reported as garbled. An empty reply
							// means no answer within the timeout.
							if( sResponse.Length > 0 )
							{
								m_errMessage = "Encoder Garbled Response [" + sResponse + "]";
								m_errCode = PelnoVoEncoderErrorCode.E_CONNECT;
							}
							else if( !_isDVR_remote(false))
							{
								m_errMessage = "Encoder OffLine";
								m_errCode = PelnoVoEncoderErrorCode.E_CONNECT;
							}
							else
							{
								m_errMessage = "Encoder OffLine";
								m_errCode = PelnoVoEncoderErrorCode.E_CONNECT;
							}
							mnapi_udp_close( m_encoderHandle );
							m_encoderHandle = 0;
							return( false );
						}
						
						// Action 4 -- Disable Significant Changes
						sCommand = "set saveRegBackup";
						sResponse = SendMediaNET( sCommand, 200 );
						if( sResponse == "" )
						{
							sResponse = "ERROR";
						}
						
						// Action 5 -- Set Clip Parameters
						// StoreFiles Disabled but available
						string	sFilePath, sFilePrfx;
						string	sClipPath, sClipPrfx;
						string	sStillPath, sStillPrfx;
						sFilePath = PelnoVoTools.dirname( m_fileTemplate );
						sFilePrfx = PelnoVoTools.basename( m_fileTemplate );
						sClipPath = PelnoVoTools.dirname( m_clipTemplate );
						sClipPrfx = PelnoVoTools.basename( m_clipTemplate );
						sStillPath = PelnoVoTools.dirname( m_stillTemplate );
						sStillPrfx = PelnoVoTools.basename( m_stillTemplate );
						// All the add_ssno/seqno/date/time flags are turned off, so the encoder
						// names files from the prefix alone. Each directory is mapped from the
						// local base path to the remote one.
						sCommand = "set setup "
							+ "store_path=\"" + PelnoVoTools.local2remoteFileName(
								m_localBasePath, m_remoteBasePath, sFilePath ) + "\" "
							+ "store_prefix=\"" + sFilePrfx
							+ "\" store_add_ssno=false "
							+ "store_add_seqno=false "
							+ "store_add_date=false "
							+ "store_add_time=false "

							+ "clip_path=\"" + PelnoVoTools.local2remoteFileName(
								m_localBasePath, m_remoteBasePath, sClipPath ) + "\" "
							+ "clip_prefix=\"" + sClipPrfx + "\" "
							+ "clip_add_seqno=false "
							+ "clip_add_date=false "
							+ "clip_add_time=false "
							
							+"still_path=\"" + PelnoVoTools.local2remoteFileName(
								m_localBasePath, m_remoteBasePath, sStillPath ) + "\" "
							+ "still_prefix=\"" + sStillPrfx + "\" "
							+ "still_add_seqno=false "
							+ "still_add_date=false "
							+ "still_add_time=false"
							;
						sResponse = SendMediaNET( sCommand, 200 );
						if( sResponse == "" )
						{
							sResponse = "ERROR";
						}
						// Ready is set before the UDP return-port step, whose reply does not
						// change the status.
						m_errMessage = "Encoder Ready";
						m_errCode = 0;


						// Action 6 -- Set UDP Return Port
						// This is not normally muddled with a DVR
						if( m_encoderUseUdp )
							{
							if( _isDVR_remote( false ))
								{
								sCommand = "signal udp " + m_encoderUdpPort.ToString() + " " +
									PelnoVoMNET.GetLocalIPAddress();
								}
							else 
								{
								sCommand = "signal udp " + m_encoderUdpPort.ToString() + " " +
									"127.0.0.1";
								}
							sResponse = SendMediaNET( sCommand, 200 );
							if( sResponse == "" )
								{
								sResponse = "ERROR";
								}
							}
						
						// Action X -- Return with Success
						return( true );
					}
					else
					{
						m_errMessage = "Could not initialise UDP Port";
						m_errCode = PelnoVoEncoderErrorCode.E_CONNECT;
						return( false );
					}
				}
				else
				{
					m_errMessage = "Encoder NotResponding";
					m_errCode = PelnoVoEncoderErrorCode.E_CONNECT;
					return( false );
				}
			}
			else
			{
				m_errMessage = "Encoder Already Open";
				m_errCode = PelnoVoEncoderErrorCode.E_ALREADYOPEN;
				return( false );
			}
		}
		else
		{
			m_errMessage = "Encoder SDK Failed to Initialise";
			m_errCode = PelnoVoEncoderErrorCode.E_INITFAILED;
			return( false );
		}
	}

	//==================================================
	public override void Close()
	{
		if(( m_hSdk != 0 )&&( m_encoderHandle != 0 ))
		{
			string sResponse;

			// The stop is sent before the registry backup is restored and the preview is cleared,
			// so recording ends under the settings it started with.
			if( ib_isFileRecording )
			{
				sResponse = SendMediaNET( "stop" );
				ib_isFileRecording = false;
			}
			sResponse = SendMediaNET( "set loadRegBackup" );
			// Note: We do not need to do this, it is implied by stopping the loopback
			sResponse = SendMediaNET( "preview 0" );
			mnapi_udp_close( m_encoderHandle );
			m_encoderHandle = 0;
			ib_isFileRecording = false;
			m_errMessage = "OK";
			m_errCode = 0;
		}
		else
		{
			m_errMessage = "Not Open";
			m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
		}
	}

	//==================================================
	public override void SyncFileTemplates(
		string a_fileExample, string a_clipExample, string a_stillExample
	)
	{
		// Method 2: Syncs immediately
		if( m_encoderHandle != 0 )
		{
			string			 sCommand;
			string	 sFilePath, sFilePrfx;
			string	 sClipPath, sClipPrfx;
			string	 sStillPath, sStillPrfx;
			sFilePath = PelnoVoTools.dirname( a_fileExample );
			sFilePrfx = PelnoVoTools.basename( a_fileExample );
			sClipPath = PelnoVoTools.dirname( a_clipExample );
			sClipPrfx = PelnoVoTools.basename( a_clipExample );
			sStillPath = PelnoVoTools.dirname( a_stillExample );
			sStillPrfx = PelnoVoTools.basename( a_stillExample );
			sCommand = "set setup "
				+ "store_path=\"" + PelnoVoTools.local2remoteFileName(
					m_localBasePath, m_remoteBasePath, sFilePath ) + "\" "
				+ "store_prefix=\"" + sFilePrfx + "\" "

				+ "clip_path=\"" + PelnoVoTools.local2remoteFileName(
					m_localBasePath, m_remoteBasePath, sClipPath ) + "\" "
				+ "clip_prefix=\"" + sClipPrfx + "\" "
				
				+ "still_path=\"" + PelnoVoTools.local2remoteFileName(
					m_localBasePath, m_remoteBasePath, sStillPath ) + "\" "
				+ "still_prefix=\"" + sStillPrfx + "\""
				;
			// Sends nothing and sets no status while the encoder is not open.
			SendMediaNET( sCommand );
		}
	}

	//==================================================
	/// <summary>Start a recording</summary>
	/// <remarks>
	/// Begin a recordingon the referenced encoder. It may fail if the encoder is
	/// not opened correctly.
	/// </remarks>
	public override bool Record()
	{
		if(( m_hSdk != 0 )&&( m_encoderHandle != 0 ))
		{
			if( ib_isFileRecording )
			{
				m_errMessage = "Record Already Active";
				m_errCode = PelnoVoEncoderErrorCode.E_ALREADYRECORDING;
				return( false );
			}
			
			// Sync template
			string			 sCommand;
			string			 sResponse;
			string			 sFilePath;
			string			 sFilePrfx;
			sFilePath = PelnoVoTools.dirname( m_fileTemplate );
			sFilePrfx = PelnoVoTools.basename( m_fileTemplate );
			sCommand = "set setup "
				+ "store_path=\"" + PelnoVoTools.local2remoteFileName(
						m_localBasePath, m_remoteBasePath, sFilePath ) + "\" "
				+ "store_prefix=\"" + sFilePrfx + "\"";
			// The setup reply is not checked; only the record reply decides success.
			sResponse = SendMediaNET( sCommand );
			
			// Record
			sCommand = "record";
			sResponse = SendMediaNET( sCommand );
			// Only the exact reply counts. An empty reply from a timeout leaves m_errMessage empty
			// with E_RECORD_FAILED.
			if( sResponse != "CINSP: RECORD ok" )
			{
				m_errMessage = sResponse;
				m_errCode = PelnoVoEncoderErrorCode.E_RECORD_FAILED;
				return( false );
			}
			
			// SUCCESS
			ib_isFileRecording = true;
			m_errMessage = sResponse;
			m_errCode = 0;
			return( true );
		}
		else
		{
			m_errMessage = "Not Open";
			m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
			return( false );
		}
	}

	/// <summary>Start a recording on this encoder with timeout and filenumber</summary>
	public override bool Record( string asFilename, 
				int aDuration, int aFilenumber )
	{
		if(( m_hSdk != 0 )&&( m_encoderHandle != 0 ))
		{
			if( ib_isFileRecording )
			{
				m_errMessage = "Record Already Active";
				m_errCode = PelnoVoEncoderErrorCode.E_ALREADYRECORDING;
				return( false );
			}
			
			// this is not really handling the aDuration, and aFilenumber options
			// Sync template
			string			 sCommand;
			string			 sResponse;
			string			 sFilePath;
			string			 sFilePrfx;
			sFilePath = PelnoVoTools.dirname( asFilename );
			sFilePrfx = PelnoVoTools.basename( asFilename );
			sCommand = "set setup "
				+ "store_path=\"" + PelnoVoTools.local2remoteFileName(
						m_localBasePath, m_remoteBasePath, sFilePath ) + "\" "
				+ "store_prefix=\"" + sFilePrfx + "\""
				;
			sResponse = SendMediaNET( sCommand );
			
			// Record
			sCommand = "record";
			sResponse = SendMediaNET( sCommand );
			if( sResponse != "CINSP: RECORD ok" )
			{
				// Error Opening
				m_errMessage = sResponse;
				m_errCode = PelnoVoEncoderErrorCode.E_RECORD_FAILED;
				return( false );
			}
			
			// SUCCESS
			ib_isFileRecording = true;
			m_errMessage = "OK";
			m_errCode = 0;
			return( true );
		}
		else
		{
			m_errMessage = "Not Open";
			m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
			return( false );
		}
	}

	public override bool Record( int aDuration )
	{
	if(( m_hSdk != 0 )&&( m_encoderHandle != 0 ))
		{
		if( ib_isFileRecording )
			{
			m_errMessage = "Record Already Active";
			m_errCode = PelnoVoEncoderErrorCode.E_ALREADYRECORDING;
			return( false );
		}

		// this is not really handling the aDuration, and aFilenumber options
		// Sync template
		string			 sCommand;
		string			 sResponse;
		string			 sFilePath;
		string			 sFilePrfx;
		sFilePath = PelnoVoTools.dirname( m_fileTemplate );
		sFilePrfx = PelnoVoTools.basename( m_fileTemplate );
		sCommand = "set setup "
			+ "store_path=\"" + PelnoVoTools.local2remoteFileName(
					m_localBasePath, m_remoteBasePath, sFilePath ) + "\" "
			+ "store_prefix=\"" + sFilePrfx + "\"";
		sResponse = SendMediaNET( sCommand );

		// Record
		sCommand = "record";
		sResponse = SendMediaNET( sCommand );
		if( sResponse != "CINSP: RECORD ok" )
			{
			// Error Opening
			m_errMessage = sResponse;
			m_errCode = PelnoVoEncoderErrorCode.E_RECORD_FAILED;
			return( false );
			}

		// SUCCESS
		ib_isFileRecording = true;
		m_errMessage = "OK";
		m_errCode = 0;
		return( true );
		}
	else
		{
		m_errMessage = "Not Open";
		m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
		return( false );
		}
	}

	//========================================================

	public override bool Pause()
	{
		m_errMessage = "Not Supported";
		m_errCode = PelnoVoEncoderErrorCode.E_UNSUPPORTED;
		return( false );
	}

	//==================================================
	/// <summary>Stop a recording</summary>
	/// <remarks>
	/// A recording is stopped on the encoder.
	/// It may fail if the encoder is not opened correctly.
	/// </remarks>
	public override bool Stop()
	{
		if(( m_hSdk != 0 )&&( m_encoderHandle != 0 ))
		{
			if( ib_isFileRecording )
			{
				// there should be a corresponding start response from queue

				// we are executing the stop locally
				SendMediaNET( "stop" );
				// The stop reply is not checked; the flag is cleared regardless.
				ib_isFileRecording = false;
				m_errMessage = "OK";
				m_errCode = 0;
				// filename opaque from here on in
				return( true );
			}
			else
			{
				m_errMessage = "Not Recording";
				m_errCode = PelnoVoEncoderErrorCode.E_NOTRECORDING;
				return( false );
			}
		}
		else
		{
			m_errMessage = "Not Open";
			m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
			return( false );
		}

	}

	//==================================================
	/// <summary>Take a still</summary>
	/// <remarks>
	/// A still is taken on the encoder. It may fail if the encoder is
	/// not opened correctly.
	///
	/// this can lead to a risk that the cached Filename is different to the
	/// encoder provided name. 
	/// that's not a big problem because it will re-sync when the timecode
	/// increments, so can be fixed by a short usleep()
	/// </remarks>
	public override bool Still( string asFilename )
	{
		if(( m_hSdk != 0 )&&( m_encoderHandle != 0 ))
		{
			// Sync template
			string			 sCommand;
			string			 sResponse;
			string			 sFilePath;
			string			 sFilePrfx;
			sFilePath = PelnoVoTools.dirname( asFilename );
			sFilePrfx = PelnoVoTools.basename( asFilename );
			sCommand = "set setup "
				+ "still_path=\"" + PelnoVoTools.local2remoteFileName(
						m_localBasePath, m_remoteBasePath, sFilePath ) + "\" "
				+ "still_prefix=\"" + sFilePrfx + "\" "
				+ "still_add_seqno=false "
				+ "still_add_date=false "
				+ "still_add_time=false"
				;
			sResponse = SendMediaNET( sCommand );
			// send still to Encoder
			sResponse = SendMediaNET( "still "
					+ PelnoVoTools.local2remoteFileName(
						m_localBasePath, m_remoteBasePath, asFilename ));
			
			// do a synchronous save
			if( sResponse == "CINSP: ERR STILL failed - Critical ENCODER failure. Please RESTART" )
			{
				m_errMessage = sResponse;
				m_errCode = 5;
				return( false );
			}
			else
			{
				// Replies longer than 13 characters carry the remote still path from index 13
				// onward. For example, a 40-character reply gives a 27-character path, which is
				// mapped back to a local path.
				if( sResponse.Length > 13 )
				{
					m_stillName = PelnoVoTools.remote2localFileName(
								m_localBasePath, m_remoteBasePath, sResponse.Substring(13) );

					// still format workaround check fileexists(bmp) -> convert to jpg
					FileInfo fInfo;
					fInfo = new FileInfo( m_stillName );
					if( ! fInfo.Exists )
					{
						string sFilename;
						sFilename = m_stillName;
						// String.Replace swaps every ".jpg" in the path, not just the extension,
						// so a directory containing ".jpg" is rewritten too. If the expected JPEG
						// is missing but the BMP exists, the BMP is loaded, saved as JPEG under
						// the expected name, and then deleted.
						sFilename = sFilename.Replace( ".jpg",".bmp");
						fInfo = new FileInfo( sFilename );
						if( fInfo.Exists )
						{
							System.Drawing.Image localImage;
							localImage = System.Drawing.Image.FromFile( sFilename );
							localImage.Save( m_stillName,
								System.Drawing.Imaging.ImageFormat.Jpeg );
							// Image.FromFile keeps the BMP locked until Dispose, so this must run
							// before File.Delete or the delete fails. Delete failures are
							// swallowed.
							localImage.Dispose();
							localImage = null;
							// delete
							try
							{
								File.Delete( sFilename );
							}
							catch( Exception )
							{
							}
						}
					}
				}
				else
				{
					m_stillName = "";
				}
				m_errMessage = sResponse;
				sResponse = SendMediaNET( "get sequence_no" );
				// The sequence number is read from index 19 onward. Convert.ToInt32 throws on a
				// non-numeric tail and nothing here catches it.
				if( sResponse.Length > 19 )
				{
					m_stillNumber = Convert.ToInt32( sResponse.Substring(19));
				}
				else
				{
					m_stillNumber = 0;
				}
				m_errCode = 0;
				// filename opaque from here on in
				return( true );
			}
		}
		else
		{
			m_errMessage = "Not Open";
			m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
			return( false );
		}
	}

	//========================================================
	public override bool StillRequest( string asFilename )
	{

		if(( m_hSdk != 0 )&&( m_encoderHandle != 0 ))
		{
			// Sync template
			string			 sCommand;
			string			 sResponse;
			string			 sFilePath;
			string			 sFilePrfx;
			sFilePath = PelnoVoTools.dirname( asFilename );
			sFilePrfx = PelnoVoTools.basename( asFilename );
			sCommand = "set setup "
				+ "still_path=\"" + PelnoVoTools.local2remoteFileName(
						m_localBasePath, m_remoteBasePath, sFilePath ) + "\" "
				+ "still_prefix=\"" + sFilePrfx + "\""
				;
			sResponse = SendMediaNET( sCommand );
			// send still to Encoder
			sResponse = SendMediaNETex( "still "
					+ PelnoVoTools.local2remoteFileName(
						m_localBasePath, m_remoteBasePath, asFilename ), 3000 );
			
			// do a synchronous save
			if( sResponse == "CINSP: ERR STILL failed - Critical ENCODER failure. Please RESTART" )
			{
				m_errMessage = sResponse;
				m_errCode = 5;
				return( false );
			}
			else
			{
				if( sResponse.Length > 13 )
				{
					m_stillName = PelnoVoTools.remote2localFileName( 
						m_localBasePath, m_remoteBasePath, 
						sResponse.Substring( 13 ));

				// still format workaround check fileexists(bmp) -> convert to jpg
				FileInfo fInfo;
				fInfo = new FileInfo( m_stillName );
				if( ! fInfo.Exists )
					{
					string sFilename;
					sFilename = m_stillName;
					sFilename = sFilename.Replace( ".jpg",".bmp");
					fInfo = new FileInfo( sFilename );
					if( fInfo.Exists )
						{
						System.Drawing.Image localImage;
						localImage = System.Drawing.Image.FromFile( sFilename );
						localImage.Save( m_stillName,
							System.Drawing.Imaging.ImageFormat.Jpeg );
						// Image.FromFile keeps the source file locked until Dispose, so Dispose
						// must come before File.Delete below or the delete fails. Delete failures
						// are swallowed, so a leftover BMP does not fail the still.
						localImage.Dispose();
						localImage = null;
						// delete
						try
							{
							File.Delete( sFilename );
							}
						catch ( Exception )
							{
							}
						}
					}
					}
				else
					{
					m_stillName = "";
					}
				m_errCode = 0;
				m_errMessage = sResponse;
				sResponse = SendMediaNET( "get sequence_no" );
				if( sResponse.Length > 19 )
					{
					m_stillNumber = Convert.ToInt32( sResponse.Substring(19));
					}
				else
					{
					m_stillNumber = 0;
					}
				m_errCode = 0;
				// filename opaque from here on in
				return( true );
				}
			}
		else
			{
			m_errMessage = "Not Open";
			m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
			return( false );
			}
	}

	//==================================================
	public override bool StillSave( string asFilename )
	{
		// Moves the last still taken to asFilename. File.Move fails if the destination already
		// exists, and the message is passed back. A matching name succeeds without touching the
		// file.
		if( m_stillName != asFilename )
		{
			try
			{
				File.Move( m_stillName, asFilename );
			}
			catch( Exception x )
			{
				m_errMessage = x.Message;
				m_errCode = 5;
				return( false );
			}
		}
		m_errMessage = "OK";
		m_errCode = 0;
		return( true );
	}

	//========================================================
	public override bool ClipOpen()
	{
		m_errMessage = "OK";
		m_errCode = 0;
		if(( m_hSdk != 0 )&&( m_encoderHandle != 0 )&&( m_clipEncoderHandle != 1 ))
			{
				m_clipEncoderHandle = 1;
				return( true );
			}
		return( false );
		}

	//========================================================
	public override bool ClipRecord()
	{
		if(( m_hSdk != 0 )&&( m_encoderHandle != 0 ))
		{
			if( ib_isClipRecording )
			{
				m_errMessage = "Record Already Active";
				m_errCode = PelnoVoEncoderErrorCode.E_ALREADYRECORDING;
				return( false );
			}
			
			// Sync template
			string					sCommand;
			string					sResponse;
			string					sClipPath;
			string					sClipPrfx;
			StringBuilder			sbClipName = new StringBuilder(1024);
			// Builds the clip file name from the template, using the media type as the extension
			// and m_clipNumber. It is filled into a 1024-character buffer and the return value is
			// not checked.
			mp4api_templateEval( m_clipTemplate, m_mediaType, m_clipNumber, sbClipName );
			string					sClipName = sbClipName.ToString();
			sClipPath = PelnoVoTools.dirname( sClipName );
			sClipPrfx = PelnoVoTools.basename( sClipName );
			sCommand = "set setup clip_path=\""
					+ PelnoVoTools.local2remoteFileName( m_localBasePath, 
						m_remoteBasePath, sClipPath )
					+ "\" "
					+ "clip_prefix=\"" + sClipPrfx + "\"";
			sResponse = SendMediaNET( sCommand );
			
			// Clip
			sCommand = "clipstart " + PelnoVoTools.local2remoteFileName(
					m_localBasePath, m_remoteBasePath, sClipName );
			sResponse = SendMediaNET( sCommand );
			// This is an ordinal prefix match, so extra text after "CINSP: CLIPSTART ok" is
			// accepted. The record commands instead need an exact reply.
			if( !sResponse.StartsWith( "CINSP: CLIPSTART ok", StringComparison.Ordinal ))
			{
				// Error Opening
				m_errMessage = sResponse;
				m_errCode = PelnoVoEncoderErrorCode.E_RECORD_FAILED;
				return( false );
			}
			
			// SUCCESS
			ib_isClipRecording = true;
			// Seconds-style start time counted from the Unix epoch: UTC file time minus
			// c_UnixTimeOffset, divided by c_FileTimeMultipler, then cast to int.
			m_clipStartTime = (int)((DateTime.Now.ToFileTimeUtc() - c_UnixTimeOffset)/c_FileTimeMultipler); 
			m_clipName = sClipName;
			m_errMessage = sResponse;
			m_errCode = 0;
			return( true );
		}
		else
		{
			m_errMessage = "Not Open";
			m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
			return( false );
		}
	}

	/// <summary>Start a recording on this encoder with timeout and filenumber</summary>
	public override bool ClipRecord(
		string asFilename, 
		int aDuration, int aFilenumber
	)
	{
		if(( m_hSdk != 0 )&&( m_encoderHandle != 0 ))
		{
			if( ib_isClipRecording )
			{
				m_errMessage = "Record Already Active";
				m_errCode = PelnoVoEncoderErrorCode.E_ALREADYRECORDING;
				return( false );
			}
			
			// this is not really handling the aDuration, and aFilenumber options
			// Sync template
			string			 		sCommand;
			string			 		sResponse;
			string			 		sClipPath;
			string			 		sClipPrfx;
			StringBuilder			sbClipName = new StringBuilder(1024);
			mp4api_templateEval( asFilename, m_mediaType, m_clipNumber, sbClipName );
			string					sClipName = sbClipName.ToString();

			sClipPath = PelnoVoTools.dirname( sClipName );
			sClipPrfx = PelnoVoTools.basename( sClipName );
			sCommand = "set setup clip_path=\"" 
					+ PelnoVoTools.local2remoteFileName( m_localBasePath, 
						m_remoteBasePath, sClipPath )
					+ "\" "
					+ "clip_prefix=\"" + sClipPrfx + "\"";
			sResponse = SendMediaNET( sCommand );
			
			// ClipFor seems to be buggered in later versions
			// but also not required in mp4 main recorder
			if( m_mediaCodec.ToUpper() == "MP4" )
				{
				sCommand = "clipfor " + aDuration.ToString() + " " 
					+ PelnoVoTools.local2remoteFileName( m_localBasePath, 
						m_remoteBasePath, sClipName );
				}
			else
				{
				sCommand = "clipstart " + PelnoVoTools.local2remoteFileName(
						m_localBasePath, m_remoteBasePath, sClipName );
				}
			sResponse = SendMediaNET( sCommand );
			if( sResponse.StartsWith( "CINSP: CLIPSTART ok", StringComparison.Ordinal ))
			{
				// SUCCESS
				ib_isClipRecording = true;
				m_clipStartTime = (int)((DateTime.Now.ToFileTimeUtc() - 
							c_UnixTimeOffset)/c_FileTimeMultipler); 
				m_clipName = sClipName;
				m_errMessage = "OK";
				m_errCode = 0;
				return( true );
			}
			else
			{
				ib_isClipRecording = false;
				m_errMessage = sResponse;
				m_errCode = PelnoVoEncoderErrorCode.E_RECORD_FAILED;
				return( false );
			}
		}
		else
		{
			m_errMessage = "Not Open";
			m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
			return( false );
		}
	}

	// This method will only work for clipfors
	public override bool ClipRecord( int aDuration )
	{
	if(( m_hSdk != 0 )&&( m_encoderHandle != 0 ))
		{
		if( ib_isClipRecording )
			{
			m_errMessage = "Record Already Active";
			m_errCode = PelnoVoEncoderErrorCode.E_ALREADYRECORDING;
			return( false );
		}

		// this is not really handling the aDuration, and aFilenumber options
		// Sync template
		string					sCommand;
		string					sResponse;
		string					sClipPath;
		string					sClipPrfx;
		StringBuilder			sbClipName = new StringBuilder(1024);
		mp4api_templateEval( m_clipTemplate, m_mediaType, m_clipNumber, sbClipName );
		string					sClipName = sbClipName.ToString();
		sClipPath = PelnoVoTools.dirname( sClipName );
		sClipPrfx = PelnoVoTools.basename( sClipName );
		sCommand = "set setup "
				+ "clip_path=\"" + PelnoVoTools.local2remoteFileName(
					m_localBasePath, m_remoteBasePath, sClipPath ) + "\" "
				+ "clip_prefix=\"" + sClipPrfx + "\"";
		sResponse = SendMediaNET( sCommand );

		// ClipFor seems to be buggered in latest release
		// but necessary in the main nrecorder due to lag storm
		if( m_mediaCodec.ToUpper() == "MP4" )
			{
			sCommand = "clipfor " + aDuration.ToString() + " "
					+ PelnoVoTools.local2remoteFileName(
						m_localBasePath, m_remoteBasePath, sClipName );
			}
		else
			{
			sCommand = "clipstart " + PelnoVoTools.local2remoteFileName(
					m_localBasePath, m_remoteBasePath, sClipName );
			}
		sResponse = SendMediaNET( sCommand );
		if( !sResponse.StartsWith( "CINSP: CLIPSTART ok", StringComparison.Ordinal ))
			{
			// Error Opening
			m_errMessage = sResponse;
			m_errCode = PelnoVoEncoderErrorCode.E_RECORD_FAILED;
			return( false );
			}

		// SUCCESS
		ib_isClipRecording = true;
		m_clipStartTime = (int)((DateTime.Now.ToFileTimeUtc() - c_UnixTimeOffset)/c_FileTimeMultipler); 
		m_clipName = sClipName;
		m_errMessage = "OK";
		m_errCode = 0;
		// filename opaque from here on in
		return( true );
		}
	else
		{
		m_errMessage = "Not Open";
		m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
		return( false );
		}
	}

	//========================================================
	public override bool ClipStop()
	{
	if(( m_hSdk != 0 )&&( m_encoderHandle != 0 ))
		{
		if( ib_isClipRecording )
			{
			// there should be a corresponding start response from queue
			SendMediaNET( "clipstop" );
			ib_isClipRecording = false;
			m_errMessage = "OK";
			m_errCode = 0;
			// filename opaque from here on in
			return( true );
			}
		else
			{
			m_errMessage = "Not Recording";
			m_errCode = PelnoVoEncoderErrorCode.E_NOTRECORDING;
			return( false );
			}
		}
	else
		{
		m_errMessage = "Not Open";
		m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
		return( false );
		}
	}

	//========================================================
	public override bool ClipClose()
	{
		m_errMessage = "OK";
		m_errCode = 0;
		m_clipEncoderHandle = 0;
		return( true );
	}

	//========================================================
	public override bool BlackBoxOpen()
	{
		// Needs only m_hSdk, not an open encoder handle, so the blackbox can be opened before Open
		// connects.
		if(( m_hSdk != 0 )&&( m_blackboxEncoderHandle == 0 ))
		{
			m_blackboxEncoderHandle = 1;
			m_errMessage = "OK";
			m_errCode = 0;
			return( true );
		}
		else if( m_blackboxEncoderHandle != 0 )
		{
			m_errMessage = "BlackBox Already Open";
			m_errCode = PelnoVoEncoderErrorCode.E_ALREADYOPEN;
			return( false );
		}
		else
		{
			m_errMessage = "Unsupported";
			m_errCode = PelnoVoEncoderErrorCode.E_UNSUPPORTED;
			return( false );
		}
	}

	//--------------------------------------------------
	public override bool BlackBoxRecord()
	{
		if(( m_hSdk != 0 )&&( m_blackboxEncoderHandle != 0 ))
		{
			if( ib_isBlackboxRecording )
			{
				m_errMessage = "BlackBox Already Active";
				m_errCode = PelnoVoEncoderErrorCode.E_ALREADYRECORDING;
				return( false );
			}

			// Note: we cannot do this with DVRs, the send return path is ""
			string			 sCommand;
			string			 sResponse;
			sCommand = "bbstart";
			sResponse = SendMediaNET( sCommand );
			if( !sResponse.StartsWith( "CINSP: BBSTART ok", StringComparison.Ordinal ))
			{
				m_errMessage = sResponse;
				m_errCode = PelnoVoEncoderErrorCode.E_RECORD_FAILED;
				return( false );
			}
			
			// SUCCESS
			// we will irresponsibly make assumptions here
			ib_isBlackboxRecording = true;
			m_bbStartTime = (int)(( DateTime.Now.ToFileTimeUtc() - c_UnixTimeOffset)/c_FileTimeMultipler); 
			// The StartsWith check above guarantees the reply begins with "CINSP: BBSTART ok",
			// which is exactly 17 characters. Substring(17) therefore never throws and yields
			// whatever follows that prefix, possibly an empty string.
			m_bbName = sResponse.Substring(17);
			m_errCode = 0;
			m_errMessage = sResponse;
			return( true );
		}
		else
		{
			m_errMessage = "Not Open";
			m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
			return( false );
		}
	}

	//--------------------------------------------------
	public override bool BlackBoxStop()
	{
		if(( m_hSdk != 0 )&&( m_blackboxEncoderHandle != 0 ))
		{
			if( ! ib_isBlackboxRecording )
			{
				m_errMessage = "Not Recording";
				m_errCode = PelnoVoEncoderErrorCode.E_NOTRECORDING;
				return( false );
			}

			// Note: we cannot do this with DVRs, the send return path is ""
			string sCommand;
			string sResponse;
			sCommand = "bbstop";
			sResponse = SendMediaNET( sCommand );
			if( !sResponse.StartsWith( "CINSP: BBSTOP ok", StringComparison.Ordinal ))
			{
				m_errMessage = sResponse;
				m_errCode = PelnoVoEncoderErrorCode.E_UNKNOWN;
				return( false );
			}
			
			// SUCCESS
			// we will irresponsibly make assumptions here
			ib_isBlackboxRecording = false;
			m_errCode = 0;
			m_errMessage = "OK";
			return( true );
		}
		else
		{
			m_errMessage = "Not Open";
			m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
			return( false );
		}
	}

	public override bool BlackBoxClose()
	{
		m_errMessage = "OK";
		m_errCode = 0;
		m_blackboxEncoderHandle = 0;
		return( true );
	}

	//========================================================
	public override bool SetProperty( string aProperty, string aValue )
	{
		// The base class is consulted first, so a base property with the same name takes
		// precedence over these two.
		if( base.SetProperty( aProperty, aValue ))
			{
			return( true );
			}
		else switch( aProperty )
			{
			case "remoteBasePath":
				m_remoteBasePath = aValue;
				return( true );
			case "localBasePath":
				m_localBasePath = aValue;
				return( true );
			}

		return( false );
	}

	//========================================================
	/// <remarks>
	/// Some start up details will not be available
	/// </remarks>
	public override bool GetProperty( string aProperty, ref string aValue )
	{
		if( base.GetProperty( aProperty, ref aValue ))
			{
			return( true );
			}
		else switch( aProperty )
			{
			case "remoteBasePath":
				aValue = m_remoteBasePath;
				return( true );
			case "localBasePath":
				aValue = m_localBasePath;
				return( true );
			}
		return( false );
	}

	//========================================================
	/// <summary>ListProperties - the DVR's own properties: name, description, type, value</summary>
	public override System.Collections.Generic.List<string[]> ListProperties()
	{
		System.Collections.Generic.List<string[]> properties = new System.Collections.Generic.List<string[]>();
		// Only the DVR's own two entries are listed; the base class's properties are not included.
		properties.Add( new string[] { "remoteBasePath", "base path of the files as the DVR sees them", "S", m_remoteBasePath } );
		properties.Add( new string[] { "localBasePath", "base path of the files as seen here", "S", m_localBasePath } );
		return( properties );
	}
}
//========================================================
}
//========================================================
