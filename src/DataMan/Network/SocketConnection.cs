/*
 * Defines the common surface for a socket transport: connect, send, receive, and a single-step
 * OnThread that Worker calls in a loop until it is stopped. Subclasses report results through the
 * Fire methods, each of which passes a StateObject to the matching event. When that event has no
 * subscriber, the connection closes its worker instead.
 */
using System;
using System.Net.Sockets;

namespace DataMan.Network       
{
    abstract class SocketConnection
    {
        public delegate void SocketEventSink(StateObject state);

        public event SocketEventSink ConnectEvent;

        public event SocketEventSink DisconnectEvent;

        public event SocketEventSink Response;

        public event SocketEventSink Event;

        public event SocketEventSink MediaEvent;

        protected Socket socket = null;

        /// <summary>
        /// A byte buffer of 8192 bytes shared with subclasses.
        /// </summary>
        protected Byte[] buf = new Byte[8192];

        protected CS_HEADER headerPacket;

        /// <summary>
        /// False both before a socket exists and after it has disconnected.
        /// </summary>
        public Boolean IsConnection
        {
            get { return (socket != null) && (socket.Connected); }
        }

        /// <summary>
        /// Does nothing unless a subclass overrides it.
        /// </summary>
        public virtual void ChangeNetworkEndPoint()
        {
        }

        public abstract void Connect(String address, Int32 port);
        public abstract void Disconnect();
        public abstract void Disconnect(Description description);
        public abstract void CloseWorker();

        public abstract void BeginSend(Byte[] bytes);
        protected abstract void BeginReceive(Int32 size);
        
        protected abstract void OnConnect(Object sender, SocketAsyncEventArgs s);
        protected abstract void OnSend(Object sender, SocketAsyncEventArgs s);
        protected abstract void OnReceive(Object sender, SocketAsyncEventArgs s);

        /// <summary>
        /// Called repeatedly by Worker.DoWork until RequestStop; each call is one step of the
        /// connection's background loop.
        /// </summary>
        public abstract void OnThread();

        /// <summary>
        /// Event listener 에게 이벤트를 전파합니다
        /// </summary>
        /// <param name="state"></param>
        protected void FireConnectEvent(StateObject state)
        {
            // With no subscriber the worker is closed, so a connection whose owner left this event
            // unhooked stops on the first such event. The other Fire methods follow the same rule.
            if (ConnectEvent == null)
            {
                this.CloseWorker();
                return;
            }

            // 등록된 핸들러에게 이벤트를 전함
            ConnectEvent(state);
        }

        protected void FireDisconnectEvent(StateObject state)
        {
            if (DisconnectEvent == null)
            {
                this.CloseWorker();
                return;
            }

            // 등록된 핸들러에게 이벤트를 전함
            DisconnectEvent(state);
        }

        protected void FireResponse(StateObject state)
        {
            if (Response == null)
            {
                this.CloseWorker();
                return;
            }

            // 등록된 핸들러에게 이벤트를 전함
            Response(state);
        }

        protected void FireEvent(StateObject state)
        {
            if (Event == null)
            {
                this.CloseWorker();
                return;
            }

            // 등록된 핸들러에게 이벤트를 전함
            Event(state);
        }

        protected void FireMediaEvent(StateObject state)
        {
            if (MediaEvent == null)
            {
                this.CloseWorker();
                return;
            }

            // 등록된 핸들러에게 이벤트를 전함
            MediaEvent(state);
        }
    }
}
