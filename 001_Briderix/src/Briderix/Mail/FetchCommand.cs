using System;
using System.IO;
using Briderix.Sockets;

namespace Briderix.Mail {
	internal class FetchCommand : ImapSelectedMailboxCommand {
		private bool isRange;
		internal ImapMessage[] messages;
		internal ImapMessage message;
		internal bool useCustomInfo;
		private bool peek;
		private Stream targetStream;
		internal string label = "";
		internal ImapMessageInfo infoFlags = ImapMessageInfo.Message | ImapMessageInfo.Flags | ImapMessageInfo.Date | ImapMessageInfo.Size | ImapMessageInfo.Uid;
		internal string section = "";
		internal int partOffset = -1;
		internal int partLength = -1;

		public FetchCommand(Mailbox box) : base("FETCH", box, true) {
			// A mailbox holding more than two messages is fetched as one first-to-last range
			// instead of listing every message.
			if (box.Count > 2) {
				this.messages = new ImapMessage[]{box[0], box[box.Count-1]};
				this.isRange = true;
			} else
				this.messages = box.ToArray();
		}
		public FetchCommand(ImapMessage msg) : base("FETCH", msg.Mailbox, true) {
			this.messages = new ImapMessage[]{msg};
		}
		public FetchCommand(ImapMessage msg, Part part, bool peek) : base("FETCH", msg.Mailbox, true) {
			// Setting Section switches to custom info with only the message body requested, so it
			// must come before any infoFlags change.
			this.Section = this.GetSectionPath(msg.Message, part);
			this.messages = new ImapMessage[]{msg};
			this.peek = peek;
			// The part's existing content is cleared so the fetched data replaces it rather than
			// adding to it.
			if (part is Attachment)
				(part as Attachment).Content = null;
			else if (part is Resource)
				(part as Resource).Content = null;
			this.TargetStream = part.GetContentEncodingStream();
		}
		public FetchCommand(ImapMessage msg, ImapMessageInfo info) : base("FETCH", msg.Mailbox, true) {
			this.messages = new ImapMessage[]{msg};
			this.infoFlags = info;
			useCustomInfo = true;
		}
		public FetchCommand(ImapMessage msgStart, ImapMessage msgEnd, ImapMessageInfo info) : base("FETCH", msgStart.Mailbox, true) {
			this.messages = new ImapMessage[]{msgStart, msgEnd};
			this.isRange = true;
			this.infoFlags = info;
			useCustomInfo = true;
		}
		public FetchCommand(ImapMessage[] messages, Mailbox source, ImapMessageInfo info) : base("FETCH", source, true) {
			this.messages = messages;
			this.infoFlags = info;
			useCustomInfo = true;
		}

		/// <summary>
		/// Throws ArgumentException when the part is not found anywhere in the message tree.
		/// </summary>
		private string GetSectionPath(MailMessage e, Part m) {
			string s = this.FindPartPath(e.Parts, m);
			if (s != null)
				return s;
			else
				throw new ArgumentException(strings.BadPart);
		}
		/// <summary>
		/// Builds a dotted, 1-based section path, e.g. the second part inside the third part gives
		/// "3.2"; returns null when the part is absent.
		/// </summary>
		private string FindPartPath(MultipartContent e, Part m) {
			for (int p = 0; p < e.Count; p++) {
				if (e[p] == m)
					return (p+1).ToString();
				else if (e[p] is Multipart) {
					string s = this.FindPartPath((e[p] as Multipart).Parts, m);
					if (s != null)
						return (p+1).ToString() + "." + s;
				} else if (e[p] is Messagepart) {
					string x = this.FindPartPath((e[p] as Messagepart).Content.Parts, m);
					if (x != null)
						return (p+1).ToString() + "." + x;
				}
			}
			return null;
		}

		internal override void PrepareExecution() {
			base.PrepareExecution();
			// Fetched literal data is streamed into TargetStream while the command runs.
			Session.MessageStream = TargetStream;
			int _ = mailbox.Count;
		}
		protected override string GetArgumentText() {
			string e = "";
			// UID FETCH is used only when every message has a UID; otherwise sequence numbers are
			// sent.
			if (AllHaveUids(messages))
				e = "UID ";
			e += "FETCH ";
			if (isRange) {
				if (AllHaveUids(messages)) {
					e += messages[0].Uid;
					e += ":";
					e += messages[messages.Length-1].Uid;
				} else {
					e += messages[0].Id;
					e += ":";
					e += messages[messages.Length-1].Id;
				}
			} else
				e += BuildMessageSet(messages);
			if (useCustomInfo) {
				string m = "";
				e += " (";
				if ((infoFlags & ImapMessageInfo.Message) == ImapMessageInfo.Message) {
					if (section.Length > 0) {
						m += "BODY";
						if (peek)
							m += ".PEEK";
						m += "[" + section + "]";
						// A partial fetch appends <offset.length>; a length of zero or less leaves
						// it open-ended, e.g. offset 100 with length 50 gives "<100.50>".
						if (partOffset >= 0) {
							m += "<" + partOffset.ToString();
							if (partLength > 0)
								m += "." + partLength.ToString();
							m += ">";
						}
					} else
						m += "RFC822";
				}
				if ((infoFlags & ImapMessageInfo.Structure) == ImapMessageInfo.Structure) {
					if (m.Length > 0)
						m += " ";
					m += "BODYSTRUCTURE";
				}
				if ((infoFlags & ImapMessageInfo.Date) == ImapMessageInfo.Date) {
					if (m.Length > 0)
						m += " ";
					m += "INTERNALDATE";
				}
				if ((infoFlags & ImapMessageInfo.Envelope) == ImapMessageInfo.Envelope) {
					if (m.Length > 0)
						m += " ";
					// The enum member name upper-cased gives the protocol item name, so these
					// members must keep names matching the item.
					m += ImapMessageInfo.Envelope.ToString().ToUpper(System.Globalization.CultureInfo.InvariantCulture);
				}
				if ((infoFlags & ImapMessageInfo.Flags) == ImapMessageInfo.Flags) {
					if (m.Length > 0)
						m += " ";
					m += ImapMessageInfo.Flags.ToString().ToUpper(System.Globalization.CultureInfo.InvariantCulture);
				}
				if ((infoFlags & ImapMessageInfo.Header) == ImapMessageInfo.Header) {
					if (m.Length > 0)
						m += " ";
					m += "RFC822.HEADER";
				}
				if ((infoFlags & ImapMessageInfo.Size) == ImapMessageInfo.Size) {
					if (m.Length > 0)
						m += " ";
					m += "RFC822.SIZE";
				}
				if ((infoFlags & ImapMessageInfo.Text) == ImapMessageInfo.Text) {
					if (m.Length > 0)
						m += " ";
					m += "RFC822.TEXT";
				}
				if ((infoFlags & ImapMessageInfo.Uid) == ImapMessageInfo.Uid) {
					if (m.Length > 0)
						m += " ";
					m += ImapMessageInfo.Uid.ToString().ToUpper(System.Globalization.CultureInfo.InvariantCulture);
				}
				e += m;
				e += ")";
			} else
				e += " (FLAGS UID INTERNALDATE RFC822)";
			return e;
		}
		public override string ToString() {
			// With no messages, no command text is produced.
			if (messages.Length > 0)
				return base.ToString();
			else
				return null;
		}

		public Stream TargetStream {
			get { return targetStream; }
			set { targetStream = value; }
		}
		public string Section {
			get { return section; }
			// An empty section falls back to the default full fetch.
			set { if (value == "") useCustomInfo = false; else { useCustomInfo = true; infoFlags = ImapMessageInfo.Message; } section = value; }
		}

		public override bool ProcessData(ImapResponse data) {
			ImapResponseKind num = data.Kind;
			if (num == ImapResponseKind.Untagged && data.Operation == "FETCH")
				return true;
			return false;
		}
		protected override object BuildResult() {
			switch (Response.Status) {
				case ImapStatus.Ok:
					if ((infoFlags & ImapMessageInfo.Text) == ImapMessageInfo.Text || (infoFlags & ImapMessageInfo.Message) == ImapMessageInfo.Message) {
						// A non-peek body fetch marks the message seen locally unless flags were
						// fetched too, since fetched flags already carry the seen state.
						if (!peek && (infoFlags & ImapMessageInfo.Flags) != ImapMessageInfo.Flags)
							Session.CurrentMessage.Seen = true;
					}
					// Session message state is cleared on success so later commands do not write
					// into this command's stream.
					Session.CurrentMessage = null;
					Session.MessageStream = null;
					return Response;
				default:
					throw new ProtocolException(Response.Explanation);
			}
		}
	}
}
