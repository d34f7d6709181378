/*
 * Joins a control session and a media session to one device and republishes their events under one
 * UID. Connect starts only the control session. When that session reports Authenticate_OK, its
 * SessionID is copied to the media session and the media session is connected, so the media login
 * rides on the control login. Each session's replies set its own connected flag, and IsConnected
 * becomes true only once both flags are set. Every event passing through is stamped with UID,
 * which is replaced from the device list when ObjectList_OK arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using Common;

using DataMan.Network;


namespace DataMan
{
    public class MediaGateway
    {
        /// <summary>
        /// Stamped on every forwarded event. It keeps its default of 0, or whatever a caller
        /// assigned, until an ObjectList_OK reply supplies the device's parent UID.
        /// </summary>
        public Int32 UID;

        public String Address;
        public Int32 ControlPort;
        public Int32 MediaPort;

        public delegate void DeviceEventSink(DeviceEventArgs e);
        public delegate void MediaEventSink(MediaEventArgs e);
        public event DeviceEventSink Event;
        public event DeviceEventSink Response;
        public event MediaEventSink Video;

        private ControlSession controlSession;
        private MediaSession mediaSession;
        
        /// <summary>
        /// Null until Connect has run at least once, because the control session is created there.
        /// </summary>
        public List<CS_Unit> Units
        {
            get { return (controlSession == null) ? null : controlSession.Units; }
        }

        private Boolean isConnectedControlSession;
        private Boolean isConnectedMediaSession;

        private Boolean IsConnectedControlSession
        {
            get { return isConnectedControlSession; }
            set { isConnectedControlSession = value; }
        }

        private Boolean IsConnectedMediaSession
        {
            get { return isConnectedMediaSession; }
            set { isConnectedMediaSession = value; }
        }

        /// <summary>
        /// Both flags must be set. A control Connect_OK alone leaves this false until the media
        /// session also reports Connect_OK or Authenticate_OK.
        /// </summary>
        public Boolean IsConnected
        {
            get 
            {
                if (IsConnectedControlSession && IsConnectedMediaSession)
                    return true;
                else
                    return false;
            }
        }

        public MediaGateway()
        {
        }

        public void Connect(String address, Int32 controlPort, Int32 mediaPort)
        {
            this.Address = address;
            this.ControlPort = controlPort;
            this.MediaPort = mediaPort;

            // Sessions are built only on the first call and reused afterwards, so they keep the
            // address and ports given then; later calls update only the public fields.
            if (controlSession == null)
            {
                controlSession = new ControlSession(address, controlPort);
                controlSession.Event += new ControlSession.DeviceEventSink(OnEvent);
                controlSession.Response += new ControlSession.DeviceEventSink(OnResponseFromControlSession);
            }

            if (mediaSession == null)
            {
                mediaSession = new MediaSession(address, mediaPort);
                mediaSession.Response += new MediaSession.DeviceEventSink(OnResponseFromMediaSession);
                mediaSession.Video += new MediaSession.MediaEventSink(OnVideo);
            }

            // Clearing the flags before connecting makes IsConnected read false until fresh
            // replies arrive.
            this.IsConnectedControlSession = false;
            this.IsConnectedMediaSession = false;

            // Only the control session starts here; the media session connects later, from
            // OnResponseFromControlSession on Authenticate_OK.
            controlSession.Connect();
        }

        public void Disconnect()
        {
            this.IsConnectedControlSession = false;
            this.IsConnectedMediaSession = false;

            // A session whose socket is connected is asked to disconnect; otherwise only its
            // worker is closed.
            if (controlSession != null)
            {
                if (controlSession.IsConnect)
                    controlSession.Disconnect();
                else
                    controlSession.CloseWorker();
            }

            if (mediaSession != null)
            {
                if (mediaSession.IsConnect)
                    mediaSession.Disconnect();
                else
                    mediaSession.CloseWorker();
            }
        }

        public void RequestXml(REQ_TYPE cmd, SUB_REQ_TYPE subCmd, UInt32 seq)
        {
            // Requests are silently dropped until the control session has reported Connect_OK,
            // which comes before authentication.
            if (IsConnectedControlSession)
                controlSession.RequestXml(cmd, subCmd, seq);
        }

        public void RequestXml(REQ_TYPE cmd, SUB_REQ_TYPE subCmd, XDocument xmlBody, UInt32 seq)
        {
            if (IsConnectedControlSession)
                controlSession.RequestXml(cmd, subCmd, xmlBody, seq);
        }

        public void OnEvent(DeviceEventArgs e)
        {
            e.UID = (UInt32)UID;

            if (Event != null)
                Event(e);
        }

        public void OnVideo(MediaEventArgs e)
        {
            e.UID = (UInt32)UID;

            if (Video != null)
                Video(e);
        }

        private void OnResponseFromControlSession(DeviceEventArgs e)
        {
            DebugHelper.WriteLine("[MediaGateway_{0}.OnResponseFromControlSession]{1}", Address, e.ResponseCode);

            e.UID = (UInt32)UID;
       
            // Connect_OK and Authenticate_OK are consumed here and not forwarded to Response, so
            // subscribers see those codes only from the media session's replies.
            switch (e.ResponseCode)
            {
                case ResponseCode.Connect_OK:
                    this.IsConnectedControlSession = true;
                    break;

                case ResponseCode.Authenticate_OK:

                    // The media login sends this ID as its parent session, so it must be copied
                    // before Connect starts the media session.
                    mediaSession.SessionID = controlSession.SessionID;
                    mediaSession.Connect();
                    break;

                case ResponseCode.Connect_Failed:
                case ResponseCode.Authenticate_Failed:
                case ResponseCode.Disconnect_OK:

                    this.IsConnectedControlSession = false;
                    if (Response != null)
                        Response(e);

                    break;

                case ResponseCode.ObjectList_OK:

                    List<CS_Unit> list = e.Data as List<CS_Unit>;
                    // The first unit typed DEVICE supplies the gateway UID. For example, a device
                    // unit with ParentUID 7 makes this event and every later one carry UID 7. With
                    // no such unit, UID is unchanged.
                    CS_Unit unit = list.FirstOrDefault((CS_Unit t) => { return t.Type == (uint)UNIT_TYPE.DEVICE; });
                    if (unit != null)
                    {
                        this.UID = (Int32)unit.ParentUID;
                        e.UID = (UInt32)this.UID;
                    }

                    if (Response != null)
                        Response(e);

                    break;

                default:

                    if (Response != null)
                        Response(e);

                    break;
            }
        }

        private void OnResponseFromMediaSession(DeviceEventArgs e)
        {
            DebugHelper.WriteLine("[MediaGateway_{0}.OnResponseFromMediaSession]{1}", Address, e.ResponseCode);

            e.UID = (UInt32)UID;

            // Codes not listed here are not forwarded to Response.
            switch (e.ResponseCode)
            {
                case ResponseCode.Connect_OK:
                case ResponseCode.Authenticate_OK:
                    this.IsConnectedMediaSession = true;

                    if (Response != null)
                        Response(e);

                    break;

                case ResponseCode.Connect_Failed:
                case ResponseCode.Authenticate_Failed:
                case ResponseCode.Disconnect_OK:

                    this.IsConnectedMediaSession = false;

                    if (Response != null)
                        Response(e);
                    break;
            }
        }


    }
}
