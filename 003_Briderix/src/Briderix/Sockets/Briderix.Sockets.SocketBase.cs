namespace Briderix.Sockets
{
	using System.Net.Sockets;
	using System.ComponentModel;

	/// <summary>
	/// Base class for socket components.
	/// </summary>
	/// <remarks>
	/// You cannot instantiate this class directly.
	/// </remarks>
	public class SocketBase : ComponentBase
	{
		internal SocketBase() : base()
		{
		}

		/// <summary>
		/// Provides access to the underlying Socket.
		/// </summary>
		[Browsable(false)]
		public Socket Socket
		{
			get {return _Socket;}
			internal set {_Socket = value;}
		} 

		/// <summary>
		/// Releases all resources.
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			// Repeated calls return early, so the socket is closed at most once.
			if (_disposed)
			{
				return;
			}
			
			// The socket is closed only on explicit disposal, not when disposing is false.
			if (disposing)
			{
				if (Socket != null)
					Socket.Close();
			}

			base.Dispose(disposing);

			_disposed = true;
		}

		private bool _disposed = false;
		private Socket _Socket;

	}
}
