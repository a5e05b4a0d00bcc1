namespace Briderix.Mail
{
using System.Collections.Generic;
using System.Security.Permissions;
using System.Runtime.Serialization;
using System.Runtime.Remoting.Messaging;
using System;

#if MAIL_OWN_TRANSPORT
    // ProtocolException comes from Briderix.Sockets (see README); this copy stays out of the build.
    /// <summary>
    ///     An exception thrown if a communication protocol error occurs.
    /// </summary>
    /// <exclude/>
    [Serializable]
    public class ProtocolException : ApplicationException 
    {
        /// <summary>
        /// The constructors are internal, so only this library raises the exception. The protected
        /// one rebuilds instances from serialized data.
        /// </summary>
        internal ProtocolException() : base("A communications protocol error has occurred."){}
        internal ProtocolException(string message) : base(message){}
        internal ProtocolException(string message, Exception inner) : base(message, inner){}
        protected ProtocolException(SerializationInfo info, StreamingContext context) : base(info, context){}
    }
#endif

    /// <summary>
    ///     An exception thrown if a communication protocol error occurs during
    ///     a pipeline send.
    /// </summary>
    /// <exclude/>
    [Serializable]
    public class PipelineSendException : ApplicationException 
    {
        /// <summary>
        /// Holds the per-recipient results of the send. The parameterless constructor leaves it
        /// null.
        /// </summary>
        List<Recipient> m_RecipientReport;

        internal PipelineSendException() : base("A communications protocol error has occurred."){}

        internal PipelineSendException(string message, List<Recipient> recipientReport, Exception inner) : base(message, inner)
        {
            RecipientReport = recipientReport;
        }

        public List<Recipient> RecipientReport
        {
            get{ return m_RecipientReport; }
            private set{m_RecipientReport = value;}
        }
    }
}
