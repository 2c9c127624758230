using System;
using System.Net;
using System.Net.Sockets;

//========================================================
namespace PelnoVo
{
//========================================================

class PelnoVoMNET
{
	//========================================================
	/// <summary>GetLocalIPAddress - this machine's IPv4 address</summary>
	/// <remarks>
	/// The first InterNetwork address of the name lookup of this
	/// host's own name, on which the DVR signals back.
	/// </remarks>
	public static string GetLocalIPAddress()
	{
		IPHostEntry ipHostEntry = Dns.GetHostEntry( Dns.GetHostName() );
		foreach( IPAddress ipAddress in ipHostEntry.AddressList )
		{
			// Skips IPv6 entries, which the lookup may list ahead of the IPv4 ones.
			if( ipAddress.AddressFamily == AddressFamily.InterNetwork )
			{
				return( ipAddress.ToString() );
			}
		}
		// Returns an empty string when the host resolves to no IPv4 address; no exception is
		// raised for that case.
		return( "" );
	}
}
//========================================================
}
//========================================================
