using System;
using System.ComponentModel;
using System.Security.Authentication;

namespace Briderix.Mail
{
	/// <summary>
	/// Provides parameters for an SmtpSession.
	/// </summary>
	[Serializable]
	public class SmtpSession: MailSession, ICloneable
	{
		/// <summary>
		/// Initilizes a new instance of SmtpSession.
		/// </summary>
		public SmtpSession()
		{
			// These defaults must match the DefaultValue attributes on the properties, so
			// designers can tell which values have been changed.
			this.UseSubmissionPort	= true;
			// 65536 bytes are sent in each BDAT chunk unless this is changed.
			this.ChunkSize			= 65536;
			this.AutoPipeline		= true;
			this.AutoSize			= true;
		}
		
		/// <summary>
		/// Gets or sets a value to indicate whether the SMTP server uses the SMTP submission port (587) or traditional SMTP server port (25).
		/// </summary>
		[Description("Gets or sets a value to indicate whether the SMTP server uses the SMTP submission port (587) or traditional SMTP server port (25)."), DefaultValue(true)]
		public bool UseSubmissionPort
		{
			get; set;
		}

		/// <summary>
		/// Gets or sets a value to indicate whether commands should be pipelined. Pipelining dictates that as long as no SMTP Response is expected from the previous
		/// command, the client can send the next command in the script. If set to false, each response is expected on the previous command sent.
		/// </summary>
		[Category("Behavior"), Description("Used command pipelining if the server supports it."), DefaultValue(true)]
		public bool AutoPipeline
		{
			get; set;
		}
		
		/// <summary>
		/// Gets or sets a value to indicate whether the message size should be announced to the recipient SMTP Server.
		/// </summary>
		[Category("Behavior"), Description("Announces the message size before sending."), DefaultValue(true)]
		public bool AutoSize
		{
			get; set;
		}
		
		/// <summary>
		/// Gets or sets the size of each BDAT chunk.
		/// </summary>
		[Category("Behavior"), Description("The size of each BDAT chunk."), DefaultValue(65536)]
		public int ChunkSize
		{
			get; set;
		}
	}
}
