/*
 * Event argument types: DataEventArgs carries a Data instance next to the message and user state
 * kept by its base class, and its ToString returns that data decoded as text.
 */
using System;

namespace Briderix.Mail
{
    public class BaseEventArgs : EventArgs
    {
        public BaseEventArgs() 
        { 
        }
    }

    public class DataEventArgs : UserStateEventArgs
    {
        private Data data;

        internal DataEventArgs(Data data, string message, object userState) : base(message, userState)
        {
            this.Data = data;
        }

        public Data Data
        {
            get { return data; }
            private set { data = value; }
        }

        public override string ToString()
        {
            return Data.ToString();
        }
    }
}
