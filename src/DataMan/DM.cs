/*
 * Collects connected media gateways and forwards their events, responses and video samples to this
 * object's own subscribers. It also keeps one shared media session in a tile. Connect creates a
 * gateway for each new address and hooks its Event, Response and Video to OnEvent, OnResponse and
 * OnVideo; the unit lookups then flatten every gateway's Units. RequestMediaOpen records the
 * camera in the tile before sending. A MediaOpen response fills in or clears the tile's MediaID.
 * OnVideo queues samples for GetNextVideoFrame. Because the tile holds only one camera, opening a
 * different live camera first closes the current one, and close and control requests always act on
 * what the tile holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Common;
using System.Xml.Linq;

namespace DataMan
{
    /// <summary>
    /// Holds at most one open media session at a time, tracked in tile; a CameraUID of 0 there
    /// means no media is open.
    /// </summary>
    public sealed class DM
    {
        public delegate void DeviceEventSink(DeviceEventArgs e);

        // event
        private DeviceEventSink mEventSink;
        /// <summary>
        /// The add and remove accessors update the handler chain without a lock: each builds a new
        /// combined delegate from a snapshot and retries if another thread replaced the field in
        /// the meantime, so concurrent subscriptions are not lost.
        /// </summary>
        public event DeviceEventSink Event
        {
            add
            {
                DeviceEventSink current, updated;
                do
                {
                    current = mEventSink;
                    updated = (DeviceEventSink)Delegate.Combine(current, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref mEventSink, updated, current) != current);
            }
            // Delegate.Remove yields null once the last handler is gone, which makes OnEvent drop
            // events until someone subscribes again.
            remove
            {
                DeviceEventSink current, updated;
                do
                {
                    current = mEventSink;
                    updated = (DeviceEventSink)Delegate.Remove(current, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref mEventSink, updated, current) != current);
            }
        }

        // response
        private DeviceEventSink mResponseSink;
        /// <summary>
        /// Uses the same compare-and-swap retry loop as Event, but on the separate response handler
        /// chain.
        /// </summary>
        public event DeviceEventSink Response
        {
            add
            {
                DeviceEventSink current, updated;
                do
                {
                    current = mResponseSink;
                    updated = (DeviceEventSink)Delegate.Combine(current, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref mResponseSink, updated, current) != current);
            }
            remove
            {
                DeviceEventSink current, updated;
                do
                {
                    current = mResponseSink;
                    updated = (DeviceEventSink)Delegate.Remove(current, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref mResponseSink, updated, current) != current);
            }
        }

        /// <summary>
        /// Public and mutable; lookups by UID or Address take the first match in list order, and
        /// Connect adds an entry only when no gateway already has that address.
        /// </summary>
        public List<MediaGateway> MediaGateways = new List<MediaGateway>();
        /// <summary>
        /// Session state shared by the open, close, control and video paths.
        /// </summary>
        private Tile tile = new Tile();

        //================================================================================
        // public functions
        //================================================================================

        public DM()
        {
            DebugHelper.WriteLine("[DM.DM]");
        }

        //
        // Event delegator
        //
        public void OnEvent(DeviceEventArgs e)
        {
            // With no subscribers, gateway events are discarded rather than queued.
            if (mEventSink == null) return;

            // Every listed code and the default branch invoke the sink the same way, so each event
            // reaches subscribers unchanged.
            switch (e.EventCode)
            {
                case EventCode.ObjectEvent:
                    mEventSink(e);
                    break;
                case EventCode.VideoLossAlarm:
                case EventCode.MotionAlarm:
                case EventCode.SensorAlarm:
                case EventCode.TransactionEvent:
                default:
                    mEventSink(e);
                    break;
            }
        }

        //
        // Response delegator
        //
        public void OnResponse(DeviceEventArgs e)
        {
            // Responses are also dropped without subscribers, and the side effects below, such as
            // closing media on a failed connect, are then skipped too.
            if (mResponseSink == null) return;
            DebugHelper.WriteLine("[DM.OnResponse]{0}", e.ResponseCode.ToString());

            switch (e.ResponseCode)
            {
                case ResponseCode.Disconnect_OK:
                    mResponseSink(e);
                    break;
                // A failed connect or authentication closes any open media before subscribers hear
                // of it; RequestMediaClose returns -2 without sending anything when the tile has
                // no camera.
                case ResponseCode.Connect_Failed:
                case ResponseCode.Authenticate_Failed:
                    RequestMediaClose(Seq.Increment());
                    mResponseSink(e);
                    break;
                case ResponseCode.MediaOpen_OK:
                case ResponseCode.MediaOpen_Failed:
                    // For both media-open codes, a MediaItem payload stores its MediaID in the
                    // tile so later close and control requests carry it; any other payload resets
                    // the tile, freeing the camera slot for a new open.
                    var item = e.Data as MediaItem;
                    if (item == null) tile.Reset();
                    else tile.MediaID = item.MediaID;
                    mResponseSink(e);
                    break;
                default:
                    mResponseSink(e);
                    break;
            }
        }

        //
        // Video sample delegator
        //
        public void OnVideo(MediaEventArgs e)
        {
            // Samples that are not VideoStream instances are ignored.
            var videoStream = e.MediaStream as VideoStream;

            if (videoStream == null) return;
            // The frame size and format are overwritten by each sample, so the tile reflects the
            // most recently received frame.
            tile.FrameWidth = videoStream.FrameWidth;
            tile.FrameHeight = videoStream.FrameHeight;
            tile.VideoFormat = videoStream.VideoFormat;
            tile.AddVideoStream(videoStream);
        }

        //================================================================================
        // unit interface
        //================================================================================

        // get all units
        public List<CS_Unit> GetAllUnits()
        {
            // A new list on every call, with units concatenated in gateway order; it is empty when
            // no gateway is registered.
            List<CS_Unit> unitList = new List<CS_Unit>();

            foreach (var v in MediaGateways)
            {
                unitList.AddRange(v.Units);
            }

            return unitList;
        }

        //
        // Gets CS_Unit with a specified UID
        //
        public CS_Unit GetUnit(uint uid)
        {
            // A linear scan over all gateways; if two gateways report the same UID, the one
            // earlier in MediaGateways wins, and null is returned when none match.
            return GetAllUnits().FirstOrDefault(unit => unit.UID == uid);
        }

        //
        // Gets all devices
        //
        public List<CS_Unit> GetAllDevices()
        {
            // UNIT_TYPE is compared as uint because Type is stored as a uint.
            return GetAllUnits().Where(unit => unit.Type == (uint)UNIT_TYPE.DEVICE).ToList();
        }

        //
        // Gets all cameras
        //
        public List<CS_Unit> GetAllCameras()
        {
            return GetAllUnits().Where(unit => unit.Type == (uint)UNIT_TYPE.CAMERA).ToList();
        }

        //
        // Gets a media gateway that includes a specified camera UID
        //
        public MediaGateway GetMediaGatewayIncludingCamera(uint cameraUID)
        {
            // Walks up the hierarchy camera to device to gateway: for example, camera 30 with
            // ParentUID 20, and device 20 with ParentUID 10, resolve to the gateway whose UID is
            // 10; any missing link returns null.
            var camera = GetUnit(cameraUID);
            if (camera == null) return null;
            var deviceUID = camera.ParentUID;
            var device = GetUnit(deviceUID);
            if (device == null) return null;
            var mediaGatewayUID = device.ParentUID;

            return MediaGateways.FirstOrDefault(unit => unit.UID == mediaGatewayUID);
        }

        //
        // Gets a media gateway that includes a specified device UID
        //
        public MediaGateway GetMediaGatewayIncludingDevice(uint deviceUID)
        {
            // Same walk as for a camera, starting one level higher at the device.
            var device = GetUnit(deviceUID);
            if (device == null) return null;
            var mediaGatewayUID = device.ParentUID;

            return MediaGateways.FirstOrDefault(unit => unit.UID == mediaGatewayUID);
        }

        //
        // Gets a media gateway with a specified address
        //
        public MediaGateway GetMediaGatewayWithAddress(string address)
        {
            return MediaGateways.FirstOrDefault(unit => unit.Address == address);
        }


        //
        // Gets the next video frame from the current tile
        //
        public VideoStream GetNextVideoFrame()
        {
            // Drains the frames OnVideo queued into the tile.
            return tile.GetNextVideoFrame();
        }


        //================================================================================
        // session interface
        //================================================================================

        //
        // Connects to a media gateway
        //
        public void Connect(string address, int controlPort, int mediaPort)
        {
            DebugHelper.WriteLine("[DM.Connect]" + address);

            // The address is the identity of a gateway, so connecting to a known address reuses
            // its object.
            var mediaGateway = GetMediaGatewayWithAddress(address);

            if (mediaGateway == null)
            {
                mediaGateway = new MediaGateway();
                mediaGateway.Address = address;
                mediaGateway.ControlPort = controlPort;
                mediaGateway.MediaPort = mediaPort;
                // Handlers are attached only when the gateway is created, so reconnecting an
                // existing gateway does not deliver each event twice.
                mediaGateway.Event += OnEvent;
                mediaGateway.Response += OnResponse;
                mediaGateway.Video += OnVideo;
                MediaGateways.Add(mediaGateway);
            }
            else
            {
                // An existing gateway is disconnected first, which also sends a close for any open
                // media, before it connects again.
                Disconnect(address);
            }

            // The new ports are passed to the connect call; for an existing gateway, its
            // ControlPort and MediaPort properties are not reassigned here.
            mediaGateway.Connect(address, controlPort, mediaPort);
        }

        //
        // Disconnect all media gateways
        //
        public void Disconnect()
        {
            // The media close is sent before the gateways disconnect, since the close request must
            // travel through the gateway that serves the open camera.
            RequestMediaClose((ushort)Seq.Increment());

            foreach (var v in MediaGateways)
            {
                v.Disconnect();
            }
        }

        //
        // Disconnect a speciffied media gateway
        //
        public void Disconnect(string address)
        {
            var mediaGateway = GetMediaGatewayWithAddress(address);

            // An unknown address returns without closing media.
            if (mediaGateway == null) return;

            RequestMediaClose((ushort)Seq.Increment());
            mediaGateway.Disconnect();
        }

        //================================================================================
        // interface
        //================================================================================

        //
        // Requests a unit object list
        //
        public void RequestObjectList(uint seq)
        {
            foreach (var v in MediaGateways)
            {
                // The same seq goes to every gateway, so responses from several gateways arrive
                // with one shared sequence number.
                v.RequestXml(REQ_TYPE.GET_OBJECT, SUB_REQ_TYPE.ALL_OBJECT, seq);
            }
        }


        //
        // Requests a new media
        //
        public int RequestMediaOpen(uint cameraUID, ushort streamType,
            CS_SystemTime startTime, CS_SystemTime endTime,
            int recordingIndex, int track_id,
            uint seq)
        {
            DebugHelper.WriteLine("[DM.RequestMediaOpen]");

            // Returns 0 when the camera does not resolve to a gateway, 0 as well when it is not a
            // CS_Camera or the stream is not live, -2 when that camera is already open, and -1
            // once the request is sent.
            var v = GetMediaGatewayIncludingCamera(cameraUID);
            if (v == null) return 0;


            if (streamType == (ushort)STREAM_TYPE.LIVE)
            {
                // Reopening the camera already in the tile is refused rather than restarted.
                if (tile.CameraUID == cameraUID) return -2;
                if (tile.CameraUID != 0)
                {
                    // Another camera is open, so it is closed with its own fresh sequence number,
                    // because the tile can track only one session.
                    RequestMediaClose(Seq.Increment());
                }

                // Searches only this gateway's units, and the unit must actually be a CS_Camera to
                // supply its VideoUID.
                var unit = v.Units.FirstOrDefault(obj => obj.UID == cameraUID);
                var camera = unit as CS_Camera;
                if (camera == null) return 0;

                // VideoUID and MediaID are sent as 0 because the gateway has not assigned a media
                // yet; the start and end times are passed through as given.
                var xml = new XDocument(
                        new XElement("MediaRequest",
                            new XElement("CamUID", camera.UID),
                            new XElement("VideoUID", 0),
                            new XElement("MediaID", 0),
                            new XElement("StreamType", streamType),
                            new XElement("TIME_START",
                                new XElement("Year", startTime.Year),
                                new XElement("Month", startTime.Month),
                                new XElement("Day", startTime.Day),
                                new XElement("Hour", startTime.Hour),
                                new XElement("Minute", startTime.Minute),
                                new XElement("Second", startTime.Second),
                                new XElement("Dst", startTime.DST)),
                            new XElement("TIME_END",
                                new XElement("Year", endTime.Year),
                                new XElement("Month", endTime.Month),
                                new XElement("Day", endTime.Day),
                                new XElement("Hour", endTime.Hour),
                                new XElement("Minute", endTime.Minute),
                                new XElement("Second", endTime.Second),
                                new XElement("Dst", endTime.DST)),
                            new XElement("TrackID", track_id),
                            new XElement("Pause", 0),
                            new XElement("Multicast", 0),
                            new XElement("MulticastIP", 0),
                            new XElement("MulticastPort", 0)
                            )
                );

                // The tile is filled before any response arrives, so a second open of the same
                // camera already gets -2 while this one is pending; MediaID stays 0 until a
                // MediaOpen response supplies it.
                tile.CameraUID = cameraUID;
                tile.VideoUID = camera.VideoUID;
                tile.MediaID = 0;

                v.RequestXml(REQ_TYPE.MEDIA_OPEN, 0, xml, seq);

                return -1;
            }
            else
            {
                // only live streams are supported
                return 0;
            }
        }

        //
        // Closes the media
        //
        public int RequestMediaClose(uint seq)
        {
            // Returns -2 when nothing is open, and 0 when the open camera no longer resolves to a
            // gateway, in which case the tile is left as it is.
            if (tile.CameraUID == 0) return -2;

            var v = GetMediaGatewayIncludingCamera(tile.CameraUID);
            if (v == null) return 0;

            // The close reuses the MediaRequest layout, identifying the session by the tile's
            // camera, video and media IDs, with all time fields zero.
            var xml = new XDocument(
                        new XElement("MediaRequest",
                            new XElement("CamUID", tile.CameraUID),
                            new XElement("VideoUID", tile.VideoUID),
                            new XElement("MediaID", tile.MediaID),
                            new XElement("StreamType", (ushort)STREAM_TYPE.LIVE),
                            new XElement("TIME_START",
                                new XElement("Year", 0),
                                new XElement("Month", 0),
                                new XElement("Day", 0),
                                new XElement("Hour", 0),
                                new XElement("Minute", 0),
                                new XElement("Second", 0),
                                new XElement("Dst", 0)),
                            new XElement("TIME_END",
                                new XElement("Year", 0),
                                new XElement("Month", 0),
                                new XElement("Day", 0),
                                new XElement("Hour", 0),
                                new XElement("Minute", 0),
                                new XElement("Second", 0),
                                new XElement("Dst", 0)),
                            new XElement("TrackID", 0),
                            new XElement("Pause", 0),
                            new XElement("Multicast", 0),
                            new XElement("MulticastIP", 0),
                            new XElement("MulticastPort", 0))
                );

            v.RequestXml(REQ_TYPE.MEDIA_CLOSE, 0, xml, seq);
            // The tile is cleared right after sending, without waiting for a close response, so a
            // new open can start immediately.
            tile.Reset();

            return -1;
        }

        //
        // Requests media control
        //
        public void RequestMediaControl(
            MEDIA_CONTROL control,
            CS_SystemTime timeStart,
            int index,
            sbyte speed,
            uint syncRequired,
            int trackID,
            uint seq)
        {
            // Acts on the session in the tile; with no media open, CameraUID is 0 and the call
            // returns silently unless some unit has UID 0.
            var v = GetMediaGatewayIncludingCamera(tile.CameraUID);
            if (v == null) return;

            // Speed, track and start time are sent together with the tile's IDs, and the control
            // value is sent as its integer code.
            var xml = new XDocument(
                        new XElement("MediaControlXml",
                            new XElement("CamUID", tile.CameraUID),
                            new XElement("VideoUID", tile.VideoUID),
                            new XElement("MediaID", tile.MediaID),
                            new XElement("Control", (int)control),
                            new XElement("Speed", speed),
                            new XElement("TrackID", trackID),
                            new XElement("TIME_START",
                                new XElement("Year", timeStart.Year),
                                new XElement("Month", timeStart.Month),
                                new XElement("Day", timeStart.Day),
                                new XElement("Hour", timeStart.Hour),
                                new XElement("Minute", timeStart.Minute),
                                new XElement("Second", timeStart.Second),
                                new XElement("Dst", timeStart.DST)))
                    );
            // Nothing is returned, so callers cannot tell a sent control request from one skipped
            // for lack of a gateway.
            v.RequestXml(REQ_TYPE.MEDIA_CONTROL, 0, xml, seq);
        }
    }

    // ================================================================================
    // event argument
    // ================================================================================
    public class DeviceEventArgs : EventArgs
    {
        /// <summary>
        /// Gateway events fill EventCode and responses fill ResponseCode; for media-open responses,
        /// OnResponse reads Data as a MediaItem.
        /// </summary>
        public uint UID;
        private uint mSeq;
        private EventCode mEventCode;
        private ResponseCode mResponseCode;
        private Description mDescription;
        private Object mData;
        private ushort mCommand;
        private ushort mSubCommand;

        //================================================================================
        // public functions
        //================================================================================
        public uint Seq
        {
            get { return mSeq; }
            set { mSeq = value; }
        }

        public EventCode EventCode
        {
            get { return mEventCode; }
            set { mEventCode = value; }
        }

        public ResponseCode ResponseCode
        {
            get { return mResponseCode; }
            set { mResponseCode = value; }
        }

        public Description Description
        {
            get { return mDescription; }
            set { mDescription = value; }
        }

        public Object Data
        {
            get { return mData; }
            set { mData = value; }
        }

        public ushort Command
        {
            get { return mCommand; }
            set { mCommand = value; }
        }

        public ushort SubCommand
        {
            get { return mSubCommand; }
            set { mSubCommand = value; }
        }
    }

    public class MediaEventArgs : EventArgs
    {
        /// <summary>
        /// OnVideo acts on MediaStream only when it holds a VideoStream.
        /// </summary>
        public uint UID;
        private Object mMediaStream;

        //================================================================================
        // public functions
        //================================================================================
        public Object MediaStream
        {
            get { return mMediaStream; }
            set { mMediaStream = value; }
        }
    }
}
