#region Imported Types

using System;
using System.Net.Sockets;
using System.Security;

#endregion

internal class PingPacket
{
	#region Private Variables

	#region Const Fields

	/// <summary>
	/// ICMP echo request types: 8 for IPv4 and 128 for IPv6.
	/// </summary>
	private const byte TYPE_VERSION_4 = 8;
	private const byte TYPE_VERSION_5 = 128;
	private const byte CODE = 0;

	#endregion

	#region Static Fields

	/// <summary>
	/// One counter is shared by all packets. Only its low 16 bits are sent, so after 32767 wraps to
	/// -32768 the sequence simply continues with 0x8000.
	/// </summary>
	private static short IDENTIFICATION_NUMBER = 1;

	#endregion

	#region Fields

	/// <summary>
	/// Holds the sequence just sent, so a reply can be matched against it.
	/// </summary>
	internal byte[] sequenceBytes = new byte[2];

	/// <summary>
	/// The data that is included in the Ping packet after the ICMP header.
	/// </summary>
	private byte[] m_data;

	#endregion

	#endregion

	#region Constructor(s)

	/// <summary>
	/// Constructor to the ICPM-ping class.
	/// </summary>
	/// <param name="data">Data array for the echo request to include.</param>
	public PingPacket(byte[] data)
	{
		this.m_data = data;
	}

	#endregion

	#region Public Methods

	#region BuildPacket(..)

	/// <summary>
	/// Creates an ICMP Echo Request packet.
	/// </summary>
	/// <returns>Returns ICMP Echo Request packet in an array of bytes.</returns>
	public byte[] BuildPacket(AddressFamily addressFamily)
	{
		// 8-byte header followed by the payload.
		var packet = new byte[8 + this.m_data.Length];

		// Type of the ICMP packet we are creating
		// For IPv6, it is 128 (0x80)
		var icmpType = (addressFamily == AddressFamily.InterNetwork) ? TYPE_VERSION_4 : TYPE_VERSION_5;

		// Any family other than InterNetwork gets type 128.
		packet[0] = icmpType;

		// Code of the packet initialized to zero
		packet[1] = 0;

		// Checksum field initialized to zero
		packet[2] = packet[3] = 0;

		// Identifier section of packet
		packet[4] = 0;
		packet[5] = 1;

		// Sequence number (used to add distinct qualification of the packet)
		packet[6] = sequenceBytes[0] = (byte)((IDENTIFICATION_NUMBER & 0xFF00) >> 8);
		packet[7] = sequenceBytes[1] = (byte)(IDENTIFICATION_NUMBER & 0xFF);

		// Increment the sequence number
		IDENTIFICATION_NUMBER++;

		for (var index = 8; index < this.m_data.Length + 8; ++index)
			packet[index] = this.m_data[index - 8];

		// Calculating the ICMP package checksum
		uint checksum = 0;

		// Add up every byte in the first pair
		for (uint i = 0; i < packet.Length; i += 2)
			checksum += packet[i];

		// Add up every byte in the second pair
		for (uint index = 1; index < packet.Length; index += 2)
			checksum += (uint)(packet[index] << 8);

		// Truncate the value of the checksum to fit 16-bits
		checksum = ~((checksum + (uint)(checksum / 65536)) % 65536);

		// Even bytes were summed as low halves and odd bytes as high halves, so the low byte goes
		// back at index 2 and the high byte at index 3.
		packet[2] = (byte)(checksum % 0x100);
		packet[3] = (byte)(checksum / 0x100);

		return packet;
	}

	#endregion

	#endregion
}
