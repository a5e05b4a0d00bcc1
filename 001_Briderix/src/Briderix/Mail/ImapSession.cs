using System;
using System.ComponentModel;

namespace Briderix.Mail
{
	/// <summary>
	/// Provides parameters for an ImapSession.
	/// </summary>
	[Serializable]
	public class ImapSession: MailSession, ICloneable
	{
		/// <summary>
		/// Initilizes a new instance of ImapSession.
		/// </summary>
		public ImapSession()
		{
			// Both options are on by default, to match their DefaultValue attributes.
			this.AutoUtf8 = true;
			this.PopulateMailboxTree = true;
		}

		/// <summary>
		/// Gets or sets a value to indicate whether UTF8 encoding should be used in quoted-strings if supported by the server.
		/// </summary>
		[Description("Gets or sets a value to indicate whether UTF8 encoding should be used in quoted-strings if supported by the server."), DefaultValue(true)]
		public bool AutoUtf8
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a value to indicate whether the nested mailbox hierarchy will be initialized.
		/// </summary>
		[Description("Gets or sets a value to indicate whether the nested mailbox hierarchy will be initialized."), DefaultValue(true)]
		public bool PopulateMailboxTree
		{
			get;
			set;
		}
	}
}
