/*
 * Carries one socket callback's decoded packet, its result arguments and any extra data from a
 * SocketConnection to the event handlers.
 */
using System;

namespace DataMan.Network       
{
    public class StateObject
    {
        private Object packet;
        /// <summary>
        /// Starts non-null so that handlers can read EventArgs.ResponseCode without a check.
        /// </summary>
        private DeviceEventArgs eventArgs = new DeviceEventArgs();
        private Object data;

        public Object Packet
        {
            get { return packet; }
            set { packet = value; }
        }

        public DeviceEventArgs EventArgs
        {
            get { return eventArgs; }
            set { eventArgs = value; }
        }

        public Object Data
        {
            get { return data; }
            set { data = value; }
        }
    }
}
