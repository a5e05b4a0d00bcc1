namespace Briderix.Sockets
{
	/// <summary>
	/// Mail Exchanger host class that is used to get MX records from Internet service.
	/// </summary>
	public class MxHostEntry
	{
		/// <summary>
		/// Gets priority of the Mail Exchange server being processed.
		/// </summary>
		public readonly int Preference;

		/// <summary>
		/// Gets the host name that contains Microsoft Exchange or another SMTP relay.
		/// </summary>
		public readonly string HostName;

		/// <summary>
		/// This class is used with DnsSlave to resolve Mail Exchange server.
		/// </summary>
		public MxHostEntry(string hostName, int preference)
		{
			// Preference is kept as read from the MX record; GetMxHostEntries returns entries
			// sorted by it, lowest first.
			HostName = hostName;
			Preference = preference;
		}
	}
}
