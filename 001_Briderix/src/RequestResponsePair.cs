using Briderix.Mail;

/// <summary>
/// Links a sent command with the server's reply to it, for use in logs and diagnostics.
/// </summary>
internal class RequestResponsePair
{
	private string m_Command;
	private Response m_Response;

	public RequestResponsePair()
	{
		m_Command	= "";
		// The default pair holds an empty reply. Reading its Code or Text throws, because both
		// need the three-digit prefix.
		m_Response	= new Response("");
	}

	public RequestResponsePair(string request, Response response)
	{
		m_Command	= request;
		m_Response	= response;
	}
	
	public string Request
	{
		get { return m_Command; }
	}

	public Response Response
	{
		get { return m_Response; }
	}

	/// <summary>
	/// Returns a string representation of the current object.
	/// </summary>
	/// <returns>A string representation of the current object.</returns>
	public override string ToString()
	{
		return	"Request: "  + m_Command + "\r\n" +
				"Response: " + m_Response.ToString();
	}
}
