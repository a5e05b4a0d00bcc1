/*
 * Lists the messages that STAT reported and carries the mailbox size from that reply, which Size
 * returns only while the list holds at least one message.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Briderix.Mail
{
    public class PopMessageCollection : List<PopMessage>
    {
        internal long totalSize;

        public PopMessageCollection()
        {
        }

        [Browsable (false)]
        public long Size
        {
            get
            {
                if (base.Count != 0)
                {
                    return totalSize;
                }
                return 0L;
            }
        }
    }
}
