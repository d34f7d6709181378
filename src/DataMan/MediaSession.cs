/*
 * Runs the media-side socket for a gateway: it opens a TCP connection, logs in as a media session
 * tied to a parent session ID, and turns incoming media packets into VideoStream events. Socket
 * callbacks flow through OnConnect, OnResponse and OnMedia. A successful connect triggers
 * Authenticate, and the LOG_IN reply becomes Authenticate_OK or Authenticate_Failed on Response.
 * SessionID must be set before Connect, because the login body carries it as ParentSessID.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml.Linq;
using System.IO;

using DataMan.Network;

using Common;


namespace DataMan
{
    public class MediaItem
    {
        public UInt32 CameraUID;
        public UInt32 MediaID;
        public UInt32 VideoUID;
    }

    class MediaSession : Session
    {
        public delegate void DeviceEventSink(DeviceEventArgs e);
        public delegate void MediaEventSink(MediaEventArgs e);
        public event DeviceEventSink Response;
        public event MediaEventSink Video;

        /// <summary>
        /// True only when a connection object exists and its socket reports connected.
        /// </summary>
        public Boolean IsConnect
        {
            get
            {
                return ((socketConnection != null) && (socketConnection.IsConnection));
            }
        }

        /// <summary>
        /// Serialises OnMedia so that video events from the connection are raised one at a time.
        /// </summary>
        private Object thisLock = new Object();

        public MediaSession(String address, Int32 port) : base(address, port)
        {
        }

        public void Connect()
        {
            // The connection and its four handlers are created once, and later calls reconnect the
            // same object. Its Event is not subscribed, so SocketConnection closes the worker if
            // that event ever fires.
            if (socketConnection == null)
            {
                socketConnection = new TCPConnection();

                socketConnection.ConnectEvent += new DataMan.Network.SocketConnection.SocketEventSink(OnConnect);
                socketConnection.DisconnectEvent += new DataMan.Network.SocketConnection.SocketEventSink(OnDisconnect);
                socketConnection.Response += new DataMan.Network.SocketConnection.SocketEventSink(OnResponse);
                socketConnection.MediaEvent += new DataMan.Network.SocketConnection.SocketEventSink(OnMedia);
            }

            socketConnection.Connect(Address, Port);
        }

        protected void Authenticate()
        {
            // Login carries empty credentials. The session type and ParentSessID mark it as the
            // media session of the control login whose ID was copied into SessionID.
            XDocument xmlBody = new XDocument
                (
                    new XElement("LoginXml",
                        new XElement("ID", ""),
                        new XElement("Password", ""),
                        new XElement("SessionType", (UInt16)SESSION_TYPE.MEDIA),
                        new XElement("ParentSessID", SessionID)
                    )
                );

            CS_HEADER packet = new CS_HEADER();
            // The header carries no session ID of its own; the parent ID travels in the body.
            packet.SessID = 0;
            packet.SeqID = 0;
            packet.Command = REQ_TYPE.LOG_IN;
            packet.SubCommand = SUB_REQ_TYPE.NONE;

            Send(packet, xmlBody);
        }

        public void Disconnect()
        {
            if (socketConnection == null)
                return;

            // The worker is closed either way, so a socket that has already dropped still has its
            // worker stopped.
            if (socketConnection.IsConnection)
            {
                socketConnection.Disconnect();
            }

            socketConnection.CloseWorker();
        }

        public void CloseWorker()
        {
            if (socketConnection == null)
                return;

            socketConnection.CloseWorker();
        }

        private void OnConnect(StateObject state)
        {
            if (Response != null)
                Response(state.EventArgs);

            // Response sees every connect result first, failures included; only Connect_OK goes on
            // to the login.
            if (state.EventArgs.ResponseCode == ResponseCode.Connect_OK)
            {
                Authenticate();
            }
        }

        private void OnDisconnect(StateObject state)
        {
            if (Response != null)
                Response(state.EventArgs);
        }

        private void OnResponse(StateObject state)
        {
            CS_HEADER header = state.Packet as CS_HEADER;
            if (header == null)
                return;

            // Only LOG_IN replies are handled; any other command on this connection is ignored.
            switch (header.Command)
            {
                case REQ_TYPE.LOG_IN:
                    {
                        OnLogIn(header);
                        break;
                    }
            }
        }

        private void OnLogIn(CS_HEADER header)
        {
            // The body is parsed before the result check so that the failure event can carry it as
            // Data.
            XDocument xmlBody = BytesToXDoc(header.GetBody(false));

            if (header.ResCode != 0)
            {
                if (Response != null)
                    Response(new DeviceEventArgs()
                    {
                        Seq = header.SeqID,
                        ResponseCode = ResponseCode.Authenticate_Failed, 
                        Data = xmlBody , 
                        Command = (UInt16)header.Command, 
                        SubCommand = (UInt16)header.SubCommand
                    });

                // A rejected login tears the connection down after subscribers have been told.
                Disconnect();
                return;
            }

            if (Response != null)
                Response(new DeviceEventArgs() 
                { 
                    Seq = header.SeqID, 
                    ResponseCode = ResponseCode.Authenticate_OK, 
                    Command = (UInt16)header.Command, 
                    SubCommand = (UInt16)header.SubCommand 
                });
        }

        protected void OnMedia(StateObject state)
        {
            CS_HEADER header = state.Packet as CS_HEADER;
            if (header == null)
                return;

            lock (this.thisLock)
            {
                // Only VIDEO is raised; any other media type is dropped.
                switch (header.MediaHeader.MediaType)
                {
                    case MEDIA_TYPE.VIDEO:

                        OnVideo(header);

                        break;

                    default:

                        break;
                }
            }
        }

        /// <summary>
        /// The VideoStream holds this header object and reads width, height, codec and media ID
        /// from it on each access.
        /// </summary>
        protected void OnVideo(CS_HEADER header)
        {
            if (Video != null)
                Video(new MediaEventArgs() { MediaStream = new VideoStream(header) });
        }

        private Byte[] XDocToBytes(XDocument xmlBody)
        {
            MemoryStream stream = new MemoryStream();
            xmlBody.Save(stream);

            Byte[] bytes = stream.ToArray();
            stream.Close();

            return bytes;
        }

        private XDocument BytesToXDoc(Byte[] bytes)
        {
            MemoryStream ms = new MemoryStream(bytes);
            return XDocument.Load(ms);
        }

        private void Send(CS_HEADER header, XDocument xmlBody)
        {
            Byte[] body = this.XDocToBytes(xmlBody);

            // Every outgoing packet gets the same fixed four-byte delimiter, a zero result code
            // and the request body type, whatever the caller set.
            header.Delimeter = new Byte[] { (Byte)'T', (Byte)'S', (Byte)'M', 0 };
            header.ResCode = 0;
            header.BodyType = CS_PACKET_TYPE.X_REQUEST;
            header.BodySize = body.Length;

            // Header and body share one buffer. With a 120-byte body, the header fills offsets 0
            // to CS_HEADER.Size - 1 and the body starts at CS_HEADER.Size.
            Byte[] packet = new Byte[CS_HEADER.Size + body.Length];

            header.GetHeader().CopyTo(packet, 0);
            body.CopyTo(packet, CS_HEADER.Size);

            socketConnection.BeginSend(packet);
        }
    }

    /// <summary>
    /// Base for media events; MediaID reads straight from the wrapped header's media header.
    /// </summary>
    public abstract class MediaStream
    {
        public CS_HEADER Header;

        public UInt32 MediaID
        {
            get { return Header.MediaHeader.MediaID; }
        }
    }

    public class VideoStream : MediaStream
    {
        public VideoStream(CS_HEADER header)
        {
            Header = header;
        }

        public UInt16 FrameWidth
        {
            get { return Header.MediaHeader.Width; }
        }

        public UInt16 FrameHeight
        {
            get { return Header.MediaHeader.Height; }
        }

        public CODEC_TYPE VideoFormat
        {
            get { return Header.MediaHeader.CodecType; }
        }
    }
}
