/*
 * Defines the socket layer's two serializable exceptions: one carrying the data read when a
 * failure occurred, one for protocol errors.
 */
namespace Briderix.Sockets
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class DataException : ApplicationException
    {
        /// <summary>
        /// Excluded from serialization, so the read data is not carried when the exception is
        /// serialized.
        /// </summary>
        [NonSerialized]
        public readonly Data DataRead;

        internal DataException(Data data, string reason, Exception exception)
            : base(reason, exception)
        {
            this.DataRead = data;
        }
    }

    [Serializable]
    public class ProtocolException : ApplicationException
    {
        internal ProtocolException()
            : base("A communications protocol error has occurred.")
        {
        }

        internal ProtocolException(string message)
            : base(message)
        {
        }

        internal ProtocolException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Lets serialization rebuild the exception from its stored message and inner exception.
        /// </summary>
        protected ProtocolException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
