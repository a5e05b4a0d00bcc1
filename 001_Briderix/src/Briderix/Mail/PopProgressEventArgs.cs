/*
 * Carries Progress data from RetrieveMessage: the message being fetched along with the byte counts
 * and done flag kept by ProgressEventArgs.
 */
namespace Briderix.Mail
{
    public class PopProgressEventArgs : ProgressEventArgs
    {
        private PopMessage message;

        internal PopProgressEventArgs(PopMessage message, long current, long total, bool done) : base(current, total, done)
        {
            Message = message;
        }

        public PopMessage Message
        {
            get
            {
                return message;
            }
            private set
            {
                message = value;
            }
        }
    }
}
