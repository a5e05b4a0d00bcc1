/*
 * Stands for one server-side message by its 1-based POP3 number and passes every fetch to the
 * owning Pop's RetrieveMessage, which sets BodyLines and Info. The overloads without a stream
 * replace Message with a new MailMessage and fill it through its encoding stream, while the stream
 * overloads write into the caller's stream and leave Message as it is.
 */
using System.IO;
namespace Briderix.Mail
{
    public class PopMessage : MessageBase
    {
        private Pop pop;
        private int bodyLines;
        private bool deleted;
        private PopMessageInfo info;

        internal PopMessage(Pop pop, int id)
        {
            this.pop = pop;
            Id = id;
            Deleted = false;
            // -2 marks a message that was never fetched; a fetch stores -1 for a full RETR or the
            // TOP line count.
            BodyLines = -2;
        }

        public int BodyLines
        {
            get
            {
                return bodyLines;
            }
            internal set
            {
                bodyLines = value;
            }
        }

        /// <summary>
        /// Only a flag here: Pop.Close sends the DELE.
        /// </summary>
        public bool Deleted
        {
            get
            {
                return deleted;
            }
            set
            {
                deleted = value;
            }
        }

        public void Get()
        {
            Message = new MailMessage();
            pop.RetrieveMessage(this, Message.GetEncodingStream(), -1);
        }

        public void Get(int bodyLines)
        {
            Message = new MailMessage();
            pop.RetrieveMessage(this, Message.GetEncodingStream(), bodyLines);
        }

        public void Get(Stream destination)
        {
            pop.RetrieveMessage(this, destination, -1);
        }

        public void Get(Stream destination, int bodyLines)
        {
            pop.RetrieveMessage(this, destination, bodyLines);
        }

        public PopMessageInfo Info
        {
            get
            {
                return info;
            }
            internal set
            {
                info = value;
            }
        }
    }
}
