/*
 * Implements a TCP SocketConnection that connects and sends asynchronously and turns the received
 * byte stream into CS_HEADER packets. Each read lands in the base class's buf and is joined to
 * leftover bytes in prevBuf. The result is cut into whole packets of 24 header bytes plus
 * BodySize. Request and event packets are raised at once on the thread running OnReceive, while
 * media packets are queued in stateList under thisLock. A worker thread started with this
 * connection drains that queue in OnThread; when more than 10 media packets are waiting, reading
 * pauses until OnThread restarts it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Common;

namespace DataMan.Network
{
    class TCPConnection : SocketConnection
    {
        /// <summary>
        /// Media packets waiting for OnThread. The receive callback and the worker thread share
        /// this list, and its count decides when reading pauses.
        /// </summary>
        private List<StateObject> stateList = new List<StateObject>();

        private Object thisLock = new Object();
        private Worker worker = new Worker();
        private Thread thread = null;
        /// <summary>
        /// Set after a media packet is queued, so OnThread stops waiting early instead of sitting
        /// out its 1 s timeout.
        /// </summary>
        private AutoResetEvent waiter = new AutoResetEvent(false);

        /// <summary>
        /// False while reading is paused because the media queue is full; OnThread sets it back to
        /// true and resumes reading.
        /// </summary>
        private bool pendingBeginReceive = true;
        private bool pendingBeginReceiveSearch = false;
        /// <summary>
        /// Tail bytes of an incomplete packet, carried over to the next read.
        /// </summary>
        private byte[] prevBuf = new byte[0];

        public TCPConnection() : base()
        {
            thread = new Thread(new ParameterizedThreadStart(worker.DoWork));
            thread.Start(this);
        }

        public override void Connect(string address, int port)
        {
            DebugHelper.WriteLine("[TcpConnection.Connect] address {0} port {1}", address, port);

            // Disconnect and CloseWorker stop and join the worker, so a later Connect starts a
            // fresh Worker and thread.
            if (!thread.IsAlive)
            {
                worker = new Worker();
                thread = new Thread(new ParameterizedThreadStart(worker.DoWork));
                thread.Start(this);
            }

            IPEndPoint ep = null;
            SocketAsyncEventArgs se = null;
            StateObject so = null;

            try
            {
                // IPAddress.Parse accepts only a literal IP address. A parse failure lands in the
                // general catch below and is reported as ConnectionNotEstablished.
                ep = new IPEndPoint(IPAddress.Parse(address), port);

                if (socket != null)
                    socket.Close();

                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.ReceiveBufferSize = 65536;

                se = new SocketAsyncEventArgs();
                se.Completed += new EventHandler<SocketAsyncEventArgs>(OnConnect);
                se.UserToken = this.socket;
                se.RemoteEndPoint = ep;
                // ConnectAsync returns false when it finished synchronously; in that case
                // Completed is not raised, so OnConnect is called directly. A socket that is not
                // connected at this point is turned into the failure event in the general catch.
                if (!socket.ConnectAsync(se))
                {
                    if (!socket.Connected)
                    {
                        throw new Exception();
                    }

                    OnConnect(socket, se);
                }
            }
            catch (SocketException exp)
            {
                DebugHelper.WriteLine("[TCPConnection.Connect.SocketException]" + exp.ToString());
                if (socket != null)
                    socket.Close();
  
                // Socket errors raised while starting the connect are reported with
                // Description.Exception, unlike the other failures.
                so = new StateObject();
                so.EventArgs.Seq = 0;
                so.EventArgs.ResponseCode = ResponseCode.Connect_Failed;
                so.EventArgs.Description = Description.Exception;
                FireConnectEvent(so);
            }
            catch (Exception exp)
            {
                DebugHelper.WriteLine("[TCPConnection.Connect]" + exp.ToString());
                if (socket != null)
                    socket.Close();
                
                so = new StateObject();
                so.EventArgs.Seq = 0;
                so.EventArgs.ResponseCode = ResponseCode.Connect_Failed;
                so.EventArgs.Description = Description.ConnectionNotEstablished;
                FireConnectEvent(so);
            }
        }

        ///<summary>
        ///<para>command=Disconnect, description=DISCONNECT_OK</para>
        ///</summary>
        public override void Disconnect()
        {
            if (socket != null)
                socket.Close();

            StateObject c = new StateObject();
            c.EventArgs.ResponseCode = ResponseCode.Disconnect_OK;
            c.EventArgs.Description = Description.Default;
            FireDisconnectEvent(c);

            // The worker is stopped after the disconnect event is raised. Joining is skipped on
            // the worker thread itself, because a thread waiting for its own end would never
            // return.
            this.worker.RequestStop();
            if (Thread.CurrentThread != this.thread)
                this.thread.Join();
        }

        /// <summary>
        /// Behaves like Disconnect() but reports the given description.
        /// </summary>
        public override void Disconnect(Description description)
        {
            if (socket != null)
                socket.Close();

            StateObject c = new StateObject();
            c.EventArgs.ResponseCode = ResponseCode.Disconnect_OK;
            c.EventArgs.Description = description;
            FireDisconnectEvent(c);

            this.worker.RequestStop();
            if (Thread.CurrentThread != this.thread)
                this.thread.Join();
        }

        /// <summary>
        /// Closes the socket and stops the worker like Disconnect, but raises no disconnect event.
        /// </summary>
        public override void CloseWorker()
        {
            if (socket != null)
                socket.Close();

            this.worker.RequestStop();
            if (Thread.CurrentThread != this.thread)
                this.thread.Join();
        }

        public override void BeginSend(byte[] bytes)
        {
            // A send on a closed socket becomes a disconnect with Description.Exception instead of
            // a send attempt.
            if (!socket.Connected)
            {
                Disconnect(Description.Exception);
                return;
            }

            try
            {
                SocketAsyncEventArgs se = new SocketAsyncEventArgs();
                // OnSend disposes the args when the send completes.
                se.Completed += new EventHandler<SocketAsyncEventArgs>(OnSend);
                se.SetBuffer(bytes, 0, bytes.Length);

                socket.SendAsync(se);
            }
            catch (Exception exp)
            {
                DebugHelper.WriteLine("[TCPConnection.BeginSend]" + exp.ToString());
                Disconnect(Description.Exception);
                return;
            }
        }

        /// <summary>
        /// Starts a read of up to size bytes into the shared buf; OnReceive handles the completion
        /// and starts the next read.
        /// </summary>
        protected override void BeginReceive(int size)
        {
            if (!socket.Connected)
                return;

            // With 11 or more media packets queued, reading pauses instead of taking in more data,
            // and the flag tells OnThread to restart it.
            if (stateList.Count > 10)
            {
                pendingBeginReceive = false;
                return;
            }

            try
            {
                // Clamps size so the read never runs past the end of buf.
                if (size > buf.Length)
                    size = buf.Length;

                SocketAsyncEventArgs se = new SocketAsyncEventArgs();
                se.Completed += new EventHandler<SocketAsyncEventArgs>(OnReceive);
                se.SetBuffer(buf, 0, size);
                // A synchronous completion does not raise Completed, so OnReceive is queued to the
                // thread pool. Calling it inline would nest OnReceive and BeginReceive on one
                // stack for every back-to-back synchronous read.
                if (!socket.ReceiveAsync(se))
                    ThreadPool.QueueUserWorkItem(delegate { OnReceive(socket, se); });
            }
            catch (Exception exp)
            {
                DebugHelper.WriteLine("[TCPConnection.BeginReceive]" + exp.ToString());
                Disconnect(Description.Exception);
                return;
            }
        }

        protected override void OnConnect(object sender, SocketAsyncEventArgs s)
        {
            SocketError se;
            StateObject so;
            try
            {
                // The error code is read before the args are disposed.
                se = s.SocketError;
                s.Dispose();

                if (se != SocketError.Success)
                {
                    DebugHelper.WriteLine("[TCPConnection.OnConnect]" + se.ToString());
                    
                    if (socket != null)
                        socket.Close();

                    so = new StateObject();
                    so.EventArgs.Seq = 0;
                    so.EventArgs.ResponseCode = ResponseCode.Connect_Failed;
                    so.EventArgs.Description = Description.ConnectionNotEstablished;
                    FireConnectEvent(so);
                    return;
                }

                so = new StateObject();
                so.EventArgs.ResponseCode = ResponseCode.Connect_OK;
                so.EventArgs.Description = Description.Default;
                FireConnectEvent(so);

                // Reading begins only after Connect_OK has been raised, with a read the size of
                // the whole buffer.
                BeginReceive(buf.Length);

            }
            catch (SocketException exp)
            {
                DebugHelper.WriteLine("[TCPConnection.OnConnect]" + exp.ToString());
               
                if (socket != null)
                    socket.Close();

                // Waits 3 s before reporting. AddressAlreadyInUse is reported as SocketFull, and
                // any other code as ConnectionNotEstablished.
                Thread.Sleep(3000);

                if (exp.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    so = new StateObject();
                    so.EventArgs.Seq = 0;
                    so.EventArgs.ResponseCode = ResponseCode.Connect_Failed;
                    so.EventArgs.Description = Description.SocketFull;
                    FireConnectEvent(so);
                }
                else
                {
                    so = new StateObject();
                    so.EventArgs.Seq = 0;
                    so.EventArgs.ResponseCode = ResponseCode.Connect_Failed;
                    so.EventArgs.Description = Description.ConnectionNotEstablished;
                    FireConnectEvent(so);
                }
                
            }
            catch (Exception exp)
            {
                DebugHelper.WriteLine("[TCPConnection.OnConnect]" + exp.ToString());
                
                if (socket != null)
                    socket.Close();

                so = new StateObject();
                so.EventArgs.Seq = 0;
                so.EventArgs.ResponseCode = ResponseCode.Connect_Failed;
                so.EventArgs.Description = Description.ConnectionNotEstablished;
                FireConnectEvent(so);
            }
        }

        protected override void OnSend(object sender, SocketAsyncEventArgs s)
        {
            s.Dispose();
        }

        protected override void OnReceive(object sender, SocketAsyncEventArgs s)
        {
            // A completion that arrives after the socket has disconnected is dropped without
            // parsing.
            if (socket != null && !socket.Connected)
            {
                s.Dispose();
                return;
            }
            
            try
            {
                // The byte count is read before the args are disposed.
                int received = s.BytesTransferred;
                
                s.Dispose();

                // Zero bytes means the peer closed its side; the socket is closed and no further
                // read is started.
                if (received == 0)
                {
                    // Graceful shutdown
                    DebugHelper.WriteLine("[TCPConnection.OnReceive] graceful shutdown");

                    if (socket != null)
                        socket.Close();

                    StateObject so = new StateObject();
                    so.EventArgs.ResponseCode = ResponseCode.Disconnect_OK;
                    so.EventArgs.Description = Description.GracefulShutdown;
                    FireDisconnectEvent(so);
                    
                    return;
                }
                
                // Pre-Buf copy.
                byte[] tempBuf = new byte[prevBuf.Length + received];
                // The bytes must be copied out of buf because the next read writes into the same
                // buffer. For example, 10 leftover bytes plus 100 received give a 110-byte
                // tempBuf.
                Buffer.BlockCopy(prevBuf, 0, tempBuf, 0, prevBuf.Length);
                Buffer.BlockCopy(buf, 0, tempBuf, prevBuf.Length, received);

                while (true)
                {
                    // Fewer than 24 bytes cannot hold a header, so they wait in prevBuf for the
                    // next read.
                    if (tempBuf.Length < CS_HEADER.Size)
                        break;
                    
                    // This first parse uses only the 24 header bytes, to learn BodySize.
                    CS_HEADER header = new CS_HEADER(tempBuf, CS_HEADER.Size);
                
                    int packet_size = CS_HEADER.Size + header.BodySize;
                    // With 110 bytes and BodySize 50, the packet is 74 bytes and is handled,
                    // leaving 36. If the next header says BodySize 20, then 44 > 36, and the 36
                    // bytes are kept for the next read.
                    if (tempBuf.Length < packet_size)
                        break;

                    // Reparsed with the whole packet so that the header's buffer includes the body
                    // for GetBody and GetMediaHeader.
                    header = new CS_HEADER(tempBuf, packet_size);

                    switch (header.BodyType) {

                        // Requests and events are raised directly on the thread running OnReceive.
                        case CS_PACKET_TYPE.B_REQUEST:
                        case CS_PACKET_TYPE.X_REQUEST:
                        {
                            StateObject c = new StateObject();
                            c.Packet = header;
                            FireResponse(c);
                        }
                        break;

                        case CS_PACKET_TYPE.B_EVENT:
                        case CS_PACKET_TYPE.X_EVENT:
                        {
                            StateObject c = new StateObject();
                            c.Packet = header;
                            FireEvent(c);
                        }
                        break;

                        case CS_PACKET_TYPE.B_MEDIA:
                        {
                            // Media packets are only queued here and are raised later by OnThread;
                            // the lock guards against OnThread swapping out the list at the same
                            // time.
                            lock(thisLock) {
                                StateObject c = new StateObject();
                                c.Packet = header;
                                stateList.Add(c);
                            }
                            waiter.Set();
                        }
                        break;

                        default:
                            // An unknown body type is treated as a broken stream only when the
                            // first three delimiter bytes differ from the expected values;
                            // otherwise the packet is skipped.
                            if (header.Delimeter[0] != 0x54 || header.Delimeter[1] != 0x53 || header.Delimeter[2] != 0x4d) {
                                DebugHelper.WriteLine("[TCPConnection.OnReceive] Invalid packet");
                                
                                if (socket != null)
                                    socket.Close();

                                StateObject so = new StateObject();
                                so.EventArgs.ResponseCode = ResponseCode.Disconnect_OK;
                                so.EventArgs.Description = Description.InvalidPacket;
                                FireDisconnectEvent(so);
                            }
                            break;
                    }

                    // Removes the handled packet from the front of tempBuf; every branch advances
                    // by packet_size bytes.
                    byte[] temp = new byte[tempBuf.Length - packet_size];
                    Buffer.BlockCopy(tempBuf, packet_size, temp, 0, tempBuf.Length - packet_size);
                    tempBuf = temp;
                }

                // The leftover partial packet is kept, and the next read is started.
                prevBuf = tempBuf;
                BeginReceive(buf.Length);
            }
            catch (Exception exp)
            {
                // Any failure while parsing or dispatching ends the connection with
                // Description.Exception.
                DebugHelper.WriteLine("[TCPConnection.OnReceive]" + exp.ToString());
                headerPacket = null;
                
                if (socket != null)
                    socket.Close();

                StateObject so = new StateObject();
                so.EventArgs.ResponseCode = ResponseCode.Disconnect_OK;
                so.EventArgs.Description = Description.Exception;
                FireDisconnectEvent(so);
            }
        }
 
        /// <summary>
        /// Runs on the worker thread. It waits up to 1 s for waiter, raises every queued media
        /// packet, then resumes a paused read.
        /// </summary>
        public override void OnThread()
        {
            waiter.WaitOne(1000);

            if (stateList.Count > 0)
            {
                // The queue is copied and cleared under the lock, and events are raised outside
                // it, so slow media handlers do not hold up OnReceive while it adds new packets.
                List<StateObject> sList = new List<StateObject>();

                lock (thisLock) {
                    sList.AddRange(stateList);
                    stateList.Clear();
                }

                foreach (StateObject c in sList) {
                    FireMediaEvent(c);
                }
            }

            // Restarts a read that BeginReceive paused for a full queue, now that the queue has
            // been drained.
            if (!pendingBeginReceive && !pendingBeginReceiveSearch)
            {
                pendingBeginReceive = true;
                BeginReceive(buf.Length);
            }
        }
    }
}
