/*
 * Abstract base holding the remote address, port and session ID, plus a protected socket
 * connection that starts null.
 */
using DataMan.Network;

namespace DataMan
{
    abstract class Session
    {
        public string Address { get; set; }
        public int Port { get; set; }
        public uint SessionID { get; set; }
        protected SocketConnection socketConnection = null;

        /// <summary>
        /// SessionID is not set here, so it stays 0 until assigned.
        /// </summary>
        public Session(string address, int port)
        {
            Address = address;
            Port = port;
        }
    }
}
