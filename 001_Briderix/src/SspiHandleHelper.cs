using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// The Windows SSPI functions (secur32.dll) that the NTLM and GSSAPI logins of
/// <see cref="AuthenticatorBase"/> call. Windows only: elsewhere the first call throws
/// DllNotFoundException.
/// </summary>
internal static class SspiHandleHelper
{
	private const string Library = "secur32.dll";

	[DllImport(Library, CharSet = CharSet.Unicode)]
	internal static extern AuthenticatorBase.SecurityStatus AcquireCredentialsHandle(string principal, string package, int credentialUse, IntPtr logonId, ref AuthIdentity authData, IntPtr getKeyFunction, IntPtr getKeyArgument, out SspiContextHandle credential, IntPtr expiry);

	[DllImport(Library, CharSet = CharSet.Unicode)]
	internal static extern AuthenticatorBase.SecurityStatus AcquireCredentialsHandle(string principal, string package, int credentialUse, IntPtr logonId, IntPtr authData, IntPtr getKeyFunction, IntPtr getKeyArgument, out SspiContextHandle credential, IntPtr expiry);

	/// <summary>
	/// The first leg: no context and no input token yet.
	/// </summary>
	[DllImport(Library, CharSet = CharSet.Unicode)]
	internal static extern AuthenticatorBase.SecurityStatus InitializeSecurityContext(ref SspiContextHandle credential, IntPtr context, string targetName, AuthenticatorBase.ContextFlags contextRequirements, int reserved1, int targetDataRepresentation, IntPtr input, int reserved2, out SspiContextHandle newContext, out SecurityBufferDescriptor output, out uint contextAttributes, IntPtr expiry);

	/// <summary>
	/// A later leg, with the server's token as input.
	/// </summary>
	[DllImport(Library, CharSet = CharSet.Unicode)]
	internal static extern AuthenticatorBase.SecurityStatus InitializeSecurityContext(ref SspiContextHandle credential, ref SspiContextHandle context, string targetName, AuthenticatorBase.ContextFlags contextRequirements, int reserved1, int targetDataRepresentation, ref SecurityBufferDescriptor input, int reserved2, ref SspiContextHandle newContext, out SecurityBufferDescriptor output, out uint contextAttributes, IntPtr expiry);

	[DllImport(Library)]
	internal static extern AuthenticatorBase.SecurityStatus DecryptMessage(ref SspiContextHandle context, ref SecurityBufferDescriptor message, uint sequenceNumber, IntPtr qualityOfProtection);

	[DllImport(Library)]
	internal static extern AuthenticatorBase.SecurityStatus EncryptMessage(ref SspiContextHandle context, uint qualityOfProtection, ref SecurityBufferDescriptor message, uint sequenceNumber);

	[DllImport(Library)]
	internal static extern AuthenticatorBase.SecurityStatus DeleteSecurityContext(ref SspiContextHandle context);

	[DllImport(Library)]
	internal static extern AuthenticatorBase.SecurityStatus FreeCredentialsHandle(ref SspiContextHandle credential);

	[DllImport(Library)]
	internal static extern AuthenticatorBase.SecurityStatus FreeContextBuffer(IntPtr buffer);
}

/// <summary>
/// An SSPI credential or context handle (SecHandle).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SspiContextHandle
{
	internal IntPtr LowPart;
	internal IntPtr HighPart;
}

/// <summary>
/// An explicit user, domain and password for AcquireCredentialsHandle
/// (SEC_WINNT_AUTH_IDENTITY; Flags 2 = Unicode).
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct AuthIdentity
{
	internal string User;
	internal int UserLength;
	internal string Domain;
	internal int DomainLength;
	internal string Password;
	internal int PasswordLength;
	internal int Flags;
}

/// <summary>
/// The kind of an SSPI buffer (SECBUFFER_*).
/// </summary>
internal enum BufferType
{
	Data = 1,
	Token = 2,
	Padding = 9,
	Stream = 10
}

/// <summary>
/// A list of buffers passed to SSPI (SecBufferDesc).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SecurityBufferDescriptor
{
	internal uint Version;
	internal uint Count;
	internal IntPtr Buffers;
}

/// <summary>
/// One buffer passed to SSPI, held in managed memory; null Buffer asks the package for one.
/// </summary>
internal class SecurityBuffer
{
	internal BufferType Type;
	internal byte[] Buffer;

	internal SecurityBuffer(BufferType type, byte[] buffer)
	{
		this.Type = type;
		this.Buffer = buffer;
	}

	/// <summary>
	/// The native layout of one buffer (SecBuffer).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct Native
	{
		internal uint Size;
		internal uint Type;
		internal IntPtr Data;
	}
}

/// <summary>
/// Buffers for one SSPI call: Encode copies them to unmanaged memory, Decode copies what the
/// package wrote back into them, Dispose frees the memory.
/// </summary>
internal class SecurityBufferCollection : List<SecurityBuffer>, IDisposable
{
	/// <summary>
	/// The unmanaged blocks Encode allocated, with their sizes.
	/// </summary>
	private List<KeyValuePair<IntPtr, int>> allocated = new List<KeyValuePair<IntPtr, int>>();

	internal SecurityBufferDescriptor Encode()
	{
		int size = Marshal.SizeOf(typeof(SecurityBuffer.Native));
		IntPtr array = Allocate(size * Count);
		for (int i = 0; i < Count; i++)
		{
			SecurityBuffer.Native item = new SecurityBuffer.Native();
			item.Type = (uint)this[i].Type;
			if (this[i].Buffer != null)
			{
				item.Size = (uint)this[i].Buffer.Length;
				item.Data = Allocate(this[i].Buffer.Length);
				Marshal.Copy(this[i].Buffer, 0, item.Data, this[i].Buffer.Length);
			}
			Marshal.StructureToPtr(item, new IntPtr(array.ToInt64() + i * size), false);
		}

		SecurityBufferDescriptor descriptor = new SecurityBufferDescriptor();
		descriptor.Version = 0;
		descriptor.Count = (uint)Count;
		descriptor.Buffers = array;
		return descriptor;
	}

	internal void Decode(ref SecurityBufferDescriptor descriptor)
	{
		int size = Marshal.SizeOf(typeof(SecurityBuffer.Native));
		for (int i = 0; i < Count && i < descriptor.Count; i++)
		{
			SecurityBuffer.Native item = (SecurityBuffer.Native)Marshal.PtrToStructure(new IntPtr(descriptor.Buffers.ToInt64() + i * size), typeof(SecurityBuffer.Native));
			this[i].Type = (BufferType)item.Type;
			this[i].Buffer = new byte[item.Size];
			if (item.Data != IntPtr.Zero)
			{
				Marshal.Copy(item.Data, this[i].Buffer, 0, (int)item.Size);
				// A buffer the package allocated (ISC_REQ_ALLOCATE_MEMORY) is the package's to free;
				// one that points into a block of ours (DecryptMessage decrypts in place) is not.
				if (!Owns(item.Data))
					SspiHandleHelper.FreeContextBuffer(item.Data);
			}
		}
	}

	private IntPtr Allocate(int size)
	{
		IntPtr memory = Marshal.AllocHGlobal(Math.Max(size, 1));
		allocated.Add(new KeyValuePair<IntPtr, int>(memory, size));
		return memory;
	}

	private bool Owns(IntPtr pointer)
	{
		foreach (KeyValuePair<IntPtr, int> block in allocated)
		{
			if (pointer.ToInt64() >= block.Key.ToInt64() && pointer.ToInt64() <= block.Key.ToInt64() + block.Value)
				return true;
		}
		return false;
	}

	public void Dispose()
	{
		foreach (KeyValuePair<IntPtr, int> block in allocated)
			Marshal.FreeHGlobal(block.Key);
		allocated.Clear();
	}
}
