using System;

namespace Briderix.Snmp
{
	/// <summary>
	/// Receives the requests that reach an Agent started with Agent.Start.
	/// </summary>
	/// <param name="agent">The Agent that received the request.</param>
	/// <param name="request">The request received.</param>
	/// <param name="state">State object passed to Start.</param>
	public delegate void RequestReceived(Agent agent, RequestMessage request, object state);

	/// <summary>
	/// Receives the messages (traps, informs) that reach a Manager started with Manager.Start.
	/// </summary>
	/// <param name="manager">The Manager that received the message.</param>
	/// <param name="notification">The message received.</param>
	/// <param name="state">State object passed to Start.</param>
	public delegate void NotificationReceived(Manager manager, MessageBase notification, object state);

	/// <summary>
	/// Called when SnmpSocket.GetResponseAsync completes, times out or fails.
	/// </summary>
	/// <param name="request">The request sent.</param>
	/// <param name="response">The response received, or null.</param>
	/// <param name="exception">The error, or null.</param>
	/// <param name="state">State object passed to GetResponseAsync.</param>
	public delegate void ResponseReceived(RequestMessage request, ResponseMessage response, Exception exception, object state);

	/// <summary>
	/// The worker run by SnmpBase.Start with its own SnmpSocket.
	/// </summary>
	/// <param name="socket">The SnmpSocket to use; it is closed when the worker returns.</param>
	/// <param name="state">State object passed to Start.</param>
	public delegate void ThreadStart(SnmpSocket socket, object state);
}
