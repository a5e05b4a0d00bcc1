/*
 * Event-argument classes for progress, update and alert notifications. ProgressEventArgs holds a
 * position, a total length and a flag marking the last report. ImapProgressEventArgs adds the
 * message being transferred, ImapUpdateEventArgs pairs a server response with the affected
 * messages, and ImapAlertEventArgs carries alert text. Constructors are internal and setters
 * private, so handlers can only read the values.
 */
namespace Briderix.Mail {

    public class ProgressEventArgs : System.EventArgs {
        /// <summary>
        /// Both are 64-bit, so sizes beyond the int range can be reported.
        /// </summary>
        long pos, max;
        bool final;
        internal ProgressEventArgs(
            long position,
            long max,
            bool final) {
            pos = position;
            this.max = max;
            this.final = final;
        }

        /// <summary>
        /// Set by whoever raises the event to mark the last report of a sequence.
        /// </summary>
        public bool Final {
            get {
                return final;
            }
        }

        public long Position {
            get {
                return pos;
            }
        }

        /// <summary>
        /// Total expected size taken from the constructor's max argument; Position is measured
        /// against it.
        /// </summary>
        public long Length {
            get {
                return max;
            }
        }
    }

    public class ImapProgressEventArgs : ProgressEventArgs {
        ImapMessage msg;
        internal ImapProgressEventArgs(
            ImapMessage msg,
            long position,
            long max,
            bool final)
            : base(position, max, final) {
            Message = msg;
        }
        public ImapMessage Message {
            get {
                return msg;
            }
            private set {
                msg = value;
            }
        }
    }

    public class ImapUpdateEventArgs : System.EventArgs {
        ImapResponse response;
        ImapMessage[] msgs;
        internal ImapUpdateEventArgs(
            ImapResponse response,
            ImapMessage[] msgs) {
            Response = response;
            Messages = msgs;
        }

        public ImapResponse Response {
            get {
                return response;
            }
            private set {
                response = value;
            }
        }

        /// <summary>
        /// The array is stored as passed, so handlers see the same instance the creator built.
        /// </summary>
        public ImapMessage[] Messages {
            get {
                return msgs;
            }
            private set {
                msgs = value;
            }
        }
    }

    public class ImapAlertEventArgs : System.EventArgs {
        string msg;
        internal ImapAlertEventArgs(
            string msg) {
            Message = msg;
        }
        public string Message {
            get {
                return msg;
            }
            private set {
                msg = value;
            }
        }
    }
}
