namespace Briderix.Sockets
{
	using System;

	/// <summary>
	/// Base class for all non-error event argument classes.
	/// </summary>
	public class BaseEventArgs : System.EventArgs
	{
		/// <summary>
		/// Initializes a base class for all non-error event argument classes.
		/// </summary>
		public BaseEventArgs()
		{
		}
	}

	/// <summary>
	/// Provides data for data-carrying events emitted by the framework.
	/// </summary>
	public class DataEventArgs : UserStateEventArgs
	{
		private Data _Data;

		internal DataEventArgs(Data data, string text, object otherArgs)
			: base( text, otherArgs)
		{
			Data = data;
		}

		/// <summary>
		/// Text and the other arguments are null with this overload.
		/// </summary>
		internal DataEventArgs(Data data)
			: this(data, null, null)
		{
		}

		/// <summary>
		/// Gets the Data structure that contains information about the data transfer.
		/// </summary>
		public Data Data { get { return _Data; } private set { _Data = value; } }

		/// <summary>
		/// Returns a human-readable string containing message contents encoded using the Encoding.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// Text follows Data's own Encoding. Data must not be null here.
			return Data.ToString();
		}
	}

}
