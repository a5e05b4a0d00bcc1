/*
 * Builds an IMAP APPEND command that uploads a message to a mailbox. The message bytes come from a
 * stream, either the message's encoding stream or one passed in. GetArgumentText must run before
 * ProcessData: it buffers the whole stream into memory to learn the literal's byte count and swaps
 * that buffer in as the stream. When the server then sends a continuation, ProcessData writes
 * those buffered bytes followed by CRLF.
 */
using System;
using System.IO;

namespace Briderix.Mail {
	internal class AppendCommand : ImapMailboxCommand {
		protected ImapFlags flags;
		protected Stream stream;
		protected DateTime date;

		/// <summary>
		/// Appends with the current local time and no flags.
		/// </summary>
		public AppendCommand(MailMessage message, Mailbox box) : base("APPEND", box) {
			stream = message.GetEncodingStream();
			date = DateTime.Now;
			flags = ImapFlags.None;
		}
		public AppendCommand(Stream messageStream, Mailbox box, ImapFlags flags, DateTime dt) : base ("APPEND", box) {
			this.stream = messageStream;
			this.flags = flags;
			this.date = dt;
		}

		protected override string GetArgumentText() {
			string e = "APPEND " + this.FormatMailboxName(mailbox.FullName);
			string m = "";
			// Flags are always written in the fixed order Answered, Deleted, Draft, Flagged, Seen.
			// For example, Seen|Flagged gives " (\Flagged \Seen)". The list is left out entirely
			// when no flag is set.
			if ((flags & ImapFlags.Answered)==ImapFlags.Answered) {
				if (m.Length > 0)
					m += " ";
				m += "\\Answered";
			}
			if ((flags & ImapFlags.Deleted)==ImapFlags.Deleted) {
				if (m.Length > 0)
					m += " ";
				m += "\\Deleted";
			}
			if ((flags & ImapFlags.Draft)==ImapFlags.Draft) {
				if (m.Length > 0)
					m += " ";
				m += "\\Draft";
			}
			if ((flags & ImapFlags.Flagged)==ImapFlags.Flagged) {
				if (m.Length > 0)
					m += " ";
				m += "\\Flagged";
			}
			if ((flags & ImapFlags.Seen)==ImapFlags.Seen) {
				if (m.Length > 0)
					m += " ";
				m += "\\Seen";
			}
			if (m.Length > 0) {
				e += " (";
				e += m + ")";
			}
			e += " \"" + ImapParser.FormatDate(date) + "\"";
			MemoryStream _message = new MemoryStream();
			byte[] _buf = new byte[1024];
			// The whole source stream is copied so that its exact length can be sent in the {n}
			// literal prefix before any message bytes go out.
			int olen = stream.Read(_buf, 0, _buf.Length);
			while(olen > 0) {
				_message.Write(_buf, 0, olen);
				olen = stream.Read(_buf, 0, _buf.Length);
			}
			e += " {" + _message.Length + "}";
			// Rewinding the buffer lets ProcessData send it from the start. ProcessData casts the
			// stream to MemoryStream, so it relies on this swap having happened.
			_message.Position = 0;
			stream = _message;
			return e;
		}
		public override bool ProcessData(ImapResponse data) {
			switch(data.Kind) {
				case ImapResponseKind.Continuation:
					Session.Connection.Write(((MemoryStream)stream).ToArray());
					Session.SendRaw("\r\n");
					return true;
			}
			return false;
		}
		protected override object BuildResult() {
			return null;
		}
	}
}
