/*
 * Exception that carries the Data read before a failure; that Data is marked non-serialized, so it
 * does not travel with a serialized copy.
 */
namespace Briderix.Mail
{
	using System.Runtime.Remoting.Messaging;
using System.Security;
using System.Security.Permissions;
using System;

    [Serializable]
    public class DataException : ApplicationException
    {
        [NonSerialized]
        public readonly Data DataRead;

        internal DataException(Data dataRead, string message, Exception innerEx) : base(message, innerEx)
        {
            DataRead = dataRead;
        }
    }
}
