// Stand-in for the media gateway server, which is not rebuilt: it logs control and media sessions in,
// answers the object list from a units file, and sends a small made-up video frame ten times a second
// for each open media. Packets are the library's own CS_HEADER (TSM) packets with XML or media bodies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using DataMan;

namespace MediaGatewayStub
{
    public class Gateway
    {
        class Media
        {
            public uint MediaID;
            public uint CamUID;
            public uint VideoUID;
            public UInt16 Sequence;
            public volatile bool Paused;
            public volatile bool Closed;
        }

        class Session
        {
            public uint ID;
            public Connection Control;
            public Connection MediaConnection;
            public Dictionary<uint, Media> Medias = new Dictionary<uint, Media>();
        }

        class Connection
        {
            public string Name;
            public TcpClient Client;
            public Session Session;

            public void Send(CS_HEADER header, byte[] body)
            {
                header.Delimeter = new byte[] { 0x54, 0x53, 0x4D, 0x00 };
                header.BodySize = body.Length;

                byte[] packet = new byte[CS_HEADER.Size + body.Length];
                header.GetHeader().CopyTo(packet, 0);
                body.CopyTo(packet, CS_HEADER.Size);

                lock (this)
                {
                    try
                    {
                        Client.GetStream().Write(packet, 0, packet.Length);
                    }
                    catch (Exception)
                    {
                        Client.Close();
                    }
                }
            }
        }

        private TcpListener controlListener;
        private TcpListener mediaListener;
        private XDocument units;
        private UInt16 width;
        private UInt16 height;

        private Object thisLock = new Object();
        private uint lastSessionID = 0;
        private uint lastMediaID = 0;
        private Dictionary<uint, Session> sessions = new Dictionary<uint, Session>();
        private List<Connection> connections = new List<Connection>();

        public int ControlPort
        {
            get { return ((IPEndPoint)controlListener.LocalEndpoint).Port; }
        }

        public int MediaPort
        {
            get { return ((IPEndPoint)mediaListener.LocalEndpoint).Port; }
        }

        public Gateway(int controlPort, int mediaPort, string unitsXml, UInt16 width, UInt16 height)
        {
            this.units = XDocument.Load(unitsXml);
            this.width = width;
            this.height = height;
            controlListener = new TcpListener(IPAddress.Loopback, controlPort);
            mediaListener = new TcpListener(IPAddress.Loopback, mediaPort);
        }

        public void Start()
        {
            controlListener.Start();
            mediaListener.Start();
            StartThread(() => Accept(controlListener, "control"));
            StartThread(() => Accept(mediaListener, "media"));
        }

        public void Stop()
        {
            controlListener.Stop();
            mediaListener.Stop();

            lock (thisLock)
            {
                foreach (Connection connection in connections)
                    connection.Client.Close();
            }
        }

        private static void StartThread(ThreadStart start)
        {
            new Thread(start) { IsBackground = true }.Start();
        }

        private void Accept(TcpListener listener, string name)
        {
            while (true)
            {
                Connection connection;
                try
                {
                    connection = new Connection() { Name = name, Client = listener.AcceptTcpClient() };
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (InvalidOperationException)
                {
                    return;
                }

                lock (thisLock)
                {
                    connections.Add(connection);
                }
                StartThread(() => Serve(connection));
            }
        }

        private void Serve(Connection connection)
        {
            try
            {
                Stream stream = connection.Client.GetStream();
                byte[] headerBytes = new byte[CS_HEADER.Size];

                while (true)
                {
                    stream.ReadExactly(headerBytes, 0, CS_HEADER.Size);
                    CS_HEADER header = new CS_HEADER(headerBytes, CS_HEADER.Size);

                    byte[] packet = new byte[CS_HEADER.Size + header.BodySize];
                    headerBytes.CopyTo(packet, 0);
                    stream.ReadExactly(packet, CS_HEADER.Size, header.BodySize);
                    header = new CS_HEADER(packet, packet.Length);

                    Console.WriteLine("[{0}] {1}", connection.Name, header);
                    OnRequest(connection, header, XDocument.Load(new MemoryStream(header.GetBody())).Root);
                }
            }
            catch (Exception)
            {
                // the connection is closed, or it sent what is not a request
            }

            connection.Client.Close();
            lock (thisLock)
            {
                connections.Remove(connection);
                if (connection.Session != null)
                {
                    foreach (Media media in connection.Session.Medias.Values)
                        media.Closed = true;

                    if (connection.Session.Control == connection)
                        sessions.Remove(connection.Session.ID);
                }
            }
        }

        private void OnRequest(Connection connection, CS_HEADER header, XElement request)
        {
            switch (header.Command)
            {
                case REQ_TYPE.LOG_IN:
                    OnLogIn(connection, header, request);
                    break;

                case REQ_TYPE.GET_OBJECT:
                    XElement response = (header.SubCommand == SUB_REQ_TYPE.DEVICE)
                        ? new XElement(units.Root.Name, units.Root.Elements("DEVICE"))
                        : units.Root;
                    Reply(connection, header, 0, response);
                    break;

                case REQ_TYPE.MEDIA_OPEN:
                    OnMediaOpen(connection, header, request);
                    break;

                case REQ_TYPE.MEDIA_CONTROL:
                    Media controlled = FindMedia(connection, request);
                    if (controlled != null)
                        controlled.Paused = ((MEDIA_CONTROL)(int)request.Element("Control") == MEDIA_CONTROL.PAUSE);
                    break;

                case REQ_TYPE.MEDIA_CLOSE:
                    Media closed = FindMedia(connection, request);
                    if (closed == null)
                    {
                        Reply(connection, header, 1, request);
                        break;
                    }

                    closed.Closed = true;
                    lock (thisLock)
                    {
                        connection.Session.Medias.Remove(closed.MediaID);
                    }
                    Reply(connection, header, 0, MediaRequest(closed));
                    break;
            }
        }

        private void OnLogIn(Connection connection, CS_HEADER header, XElement login)
        {
            SESSION_TYPE type = (SESSION_TYPE)(int)login.Element("SessionType");
            uint parentID = (uint)login.Element("ParentSessID");
            Session session;

            lock (thisLock)
            {
                if (type == SESSION_TYPE.CONTROL)
                {
                    session = new Session() { ID = ++lastSessionID, Control = connection };
                    sessions.Add(session.ID, session);
                }
                else if (sessions.TryGetValue(parentID, out session))
                {
                    session.MediaConnection = connection;
                }
            }

            if (session == null)
            {
                Reply(connection, header, 1, login);
                return;
            }

            connection.Session = session;
            header.SessID = session.ID;
            Reply(connection, header, 0, new XElement("LoginXml", new XElement("SessID", session.ID)));

            if (type == SESSION_TYPE.CONTROL)
            {
                CS_HEADER deviceEvent = new CS_HEADER()
                {
                    SessID = session.ID,
                    Command = (REQ_TYPE)EVENT_TYPE.DEVICE_CONNECT,
                    BodyType = CS_PACKET_TYPE.X_EVENT
                };
                connection.Send(deviceEvent, XmlBytes(new XElement(units.Root.Name, units.Root.Elements("DEVICE"))));
            }
        }

        private void OnMediaOpen(Connection connection, CS_HEADER header, XElement request)
        {
            uint camUID = (uint)request.Element("CamUID");
            XElement camera = units.Root.Elements("CAMERA").FirstOrDefault(c => (uint)c.Element("UNIT").Element("UID") == camUID);
            Session session = connection.Session;

            if (camera == null || session == null)
            {
                Reply(connection, header, 1, request);
                return;
            }

            Media media = new Media() { CamUID = camUID, VideoUID = (uint)camera.Element("VideoUID") };
            lock (thisLock)
            {
                media.MediaID = ++lastMediaID;
                session.Medias.Add(media.MediaID, media);
            }

            Reply(connection, header, 0, MediaRequest(media));
            StartThread(() => SendFrames(session, media));
        }

        private Media FindMedia(Connection connection, XElement request)
        {
            Media media = null;
            lock (thisLock)
            {
                if (connection.Session != null)
                    connection.Session.Medias.TryGetValue((uint)request.Element("MediaID"), out media);
            }
            return media;
        }

        private void SendFrames(Session session, Media media)
        {
            while (!media.Closed)
            {
                Thread.Sleep(100);

                Connection mediaConnection = session.MediaConnection;
                if (media.Paused || media.Closed || mediaConnection == null)
                    continue;

                byte[] payload = Encoding.ASCII.GetBytes("frame " + (++media.Sequence));
                byte[] body = new byte[CS_MEDIA_HEADER.Size + payload.Length];
                DateTime now = DateTime.Now;

                BitConverter.GetBytes(media.MediaID).CopyTo(body, 0);
                BitConverter.GetBytes(media.VideoUID).CopyTo(body, 4);
                BitConverter.GetBytes((UInt16)STREAM_TYPE.LIVE).CopyTo(body, 8);
                BitConverter.GetBytes((UInt16)MEDIA_TYPE.VIDEO).CopyTo(body, 10);
                BitConverter.GetBytes(media.Sequence).CopyTo(body, 12);
                BitConverter.GetBytes((Int16)now.Year).CopyTo(body, 14);
                body[16] = (byte)now.Month;
                body[17] = (byte)now.Day;
                body[18] = (byte)now.Hour;
                body[19] = (byte)now.Minute;
                body[20] = (byte)now.Second;
                BitConverter.GetBytes((UInt16)10).CopyTo(body, 36);
                BitConverter.GetBytes(width).CopyTo(body, 38);
                BitConverter.GetBytes(height).CopyTo(body, 40);
                payload.CopyTo(body, CS_MEDIA_HEADER.Size);

                mediaConnection.Send(new CS_HEADER() { SessID = session.ID, BodyType = CS_PACKET_TYPE.B_MEDIA }, body);
            }
        }

        private static XElement MediaRequest(Media media)
        {
            return new XElement("MediaRequest",
                new XElement("CamUID", media.CamUID),
                new XElement("VideoUID", media.VideoUID),
                new XElement("MediaID", media.MediaID));
        }

        private static byte[] XmlBytes(XElement xml)
        {
            return Encoding.UTF8.GetBytes(xml.ToString());
        }

        private static void Reply(Connection connection, CS_HEADER request, UInt16 resCode, XElement body)
        {
            request.ResCode = resCode;
            request.BodyType = CS_PACKET_TYPE.X_REQUEST;
            connection.Send(request, XmlBytes(body));
        }
    }
}
