/*
 * Keeps a TCP control session with a server. It opens the connection, logs in automatically, sends
 * XML requests framed behind a binary CS_HEADER, and turns the server's XML replies into typed
 * results for subscribers. Control runs Connect, then OnConnect, then Authenticate. The login
 * reply's session ID is stored in SessionID, and the later GET_OBJECT, MEDIA_OPEN and
 * MEDIA_CONTROL requests stamp it into their headers, so those requests carry the server-assigned
 * session only once that reply has been handled. Incoming packets arrive through the connection's
 * Response and Event callbacks and are dispatched by command code. Each is parsed from XML and
 * republished as DeviceEventArgs, on Response for command replies and connection state, or on
 * Event for unsolicited device connect and disconnect notices. A successful object-list reply also
 * replaces the shared Units list, and failed login, media open or media close replies trigger
 * Disconnect.
 */
using Common;
using DataMan.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DataMan
{
    /// <summary>
    /// Session subclass; the base supplies Address, Port, SessionID and the socketConnection field
    /// used throughout.
    /// </summary>
    internal sealed class ControlSession : Session
    {
        object thisLock = new object();

        /// <summary>
        /// Signature shared by both public events. Every notification from this class is a single
        /// DeviceEventArgs whose Seq echoes the request's sequence number and whose Data, when set,
        /// holds the parsed result.
        /// </summary>
        public delegate void DeviceEventSink(DeviceEventArgs e);

        /// <summary>
        /// Backing delegate for Event. It is null while nobody is subscribed, which is why every
        /// raise checks it first. Only OnDeviceConnectDisconnect raises it.
        /// </summary>
        DeviceEventSink deviceEvent = null;
        public event DeviceEventSink Event
        {
            // Lock-free subscribe: snapshot the current delegate, build the combined one, and
            // publish it with CompareExchange only if the field still holds the snapshot.
            // CompareExchange returns the value it found, so if another thread changed the field
            // in the meantime that value differs from the snapshot and the loop retries from it,
            // and no concurrent subscription is lost. Combining with a null field yields just the
            // new handler.
            add
            {
                DeviceEventSink sink;
                DeviceEventSink curSink = this.deviceEvent;
                do
                {
                    sink = curSink;
                    DeviceEventSink newSink = (DeviceEventSink)Delegate.Combine(sink, value);
                    curSink = System.Threading.Interlocked.CompareExchange<DeviceEventSink>(ref this.deviceEvent, newSink, sink);
                } while (curSink != sink);
            }
            // Same compare-and-swap loop as add, using Delegate.Remove. Removing a handler that is
            // not subscribed leaves the delegate unchanged, and removing the last one sets the
            // field back to null.
            remove
            {
                DeviceEventSink sink;
                DeviceEventSink curSink = this.deviceEvent;
                do
                {
                    sink = curSink;
                    DeviceEventSink newSink = (DeviceEventSink)Delegate.Remove(sink, value);
                    curSink = System.Threading.Interlocked.CompareExchange<DeviceEventSink>(ref this.deviceEvent, newSink, sink);
                } while (curSink != sink);
            }
        }

        /// <summary>
        /// Backing delegate for Response. It is raised for connection state changes passed through
        /// from the socket and for each handled command reply, whether it succeeded or failed.
        /// </summary>
        DeviceEventSink deviceResponse = null;
        public event DeviceEventSink Response
        {
            add
            {
                DeviceEventSink sink;
                DeviceEventSink curSink = this.deviceResponse;
                do
                {
                    sink = curSink;
                    DeviceEventSink newSink = (DeviceEventSink)Delegate.Combine(sink, value);
                    curSink = System.Threading.Interlocked.CompareExchange<DeviceEventSink>(ref this.deviceResponse, newSink, sink);
                } while (curSink != sink);
            }
            remove
            {
                DeviceEventSink sink;
                DeviceEventSink curSink = this.deviceResponse;
                do
                {
                    sink = curSink;
                    DeviceEventSink newSink = (DeviceEventSink)Delegate.Remove(sink, value);
                    curSink = System.Threading.Interlocked.CompareExchange<DeviceEventSink>(ref this.deviceResponse, newSink, sink);
                } while (curSink != sink);
            }
        }

        /// <summary>
        /// True only when a connection object exists and it reports an open link; a null connection
        /// reads as disconnected instead of throwing.
        /// </summary>
        public bool IsConnect
        {
            get
            {
                return this.socketConnection != null && this.socketConnection.IsConnection;
            }
        }

        /// <summary>
        /// Last object list received in a successful GET_OBJECT reply. OnGetObject clears and
        /// refills this same instance, and device connect or disconnect notices do not modify it.
        /// </summary>
        private List<CS_Unit> units = new List<CS_Unit>();

        /// <summary>
        /// Returns the live list, not a copy, so callers observe the replacement made by
        /// OnGetObject, and any change they make is seen here too.
        /// </summary>
        public List<CS_Unit> Units
        {
            get { return this.units; }
        }

        /// <summary>
        /// The base constructor may already have set the connection. Only when it has not does this
        /// create a TCPConnection and attach the four handlers, so a connection set by the base
        /// gets none of these handlers from here.
        /// </summary>
        public ControlSession(String address, int port) : base(address, port) 
        {
            if (this.socketConnection == null)
            {
                this.socketConnection = new TCPConnection();
                this.socketConnection.ConnectEvent += OnConnect;
                this.socketConnection.DisconnectEvent += OnDisconnect;
                this.socketConnection.Response += OnResponse;
                this.socketConnection.Event += OnEvent;
            }
        }

        #region Public method
        /// <summary>
        /// Starts the connection to the base's Address and Port. Nothing is sent here; login
        /// follows from OnConnect once the connection reports Connect_OK.
        /// </summary>
        public void Connect()
        {
            this.socketConnection.Connect(this.Address, this.Port);
        }

        /// <summary>
        /// Builds the login request. SessID and SeqID in the header are 0 because no session exists
        /// yet, and the reply's SessID becomes this session's ID in OnAuthenticate.
        /// SESSION_TYPE.CONTROL is cast to UInt16 so the element holds its number; an enum placed
        /// directly into an XElement would be written as its name.
        /// </summary>
        void Authenticate()
        {
            XDocument req = new XDocument(
                new XElement("LoginXml",
                new XElement("ID", ""),
                new XElement("Password", ""),
                new XElement("SessionType", (UInt16)SESSION_TYPE.CONTROL), //@ref SessionInfo.TYPE
                new XElement("ParentSessID", 0)));//@ref SessionInfo.ID

            CS_HEADER header = new CS_HEADER()
            {
                SessID = 0,
                SeqID = 0,
                Command = REQ_TYPE.LOG_IN,
                SubCommand = SUB_REQ_TYPE.NONE
            };

            Send(header, req);
        }

        /// <summary>
        /// Returns quietly when no connection exists. Otherwise it closes the link only if it is
        /// open, then calls CloseWorker even when the link was already down. OnAuthenticate,
        /// OnMediaOpen and OnMediaClose call this after a failure reply.
        /// </summary>
        public void Disconnect()
        {
            if (this.socketConnection == null)
                return;

            if (this.socketConnection.IsConnection)
            {
                this.socketConnection.Disconnect();
            }

            this.socketConnection.CloseWorker();
        }

        /// <summary>
        /// Stops the connection's worker without the null check or the disconnect step that
        /// Disconnect performs.
        /// </summary>
        public void CloseWorker()
        {
            this.socketConnection.CloseWorker();
        }

        /// <summary>
        /// Sends a request whose XML body is built here from cmd and subCmd. Only GET_OBJECT with
        /// ALL_OBJECT or DEVICE sends anything; any other combination falls through both switches
        /// and returns without sending or raising an event. The seq value is copied into the header
        /// and comes back as Seq in the matching Response event, which lets callers pair replies
        /// with requests.
        /// </summary>
        public void RequestXml(REQ_TYPE cmd, SUB_REQ_TYPE subCmd, UInt32 seq)
        {
            XDocument request;
            CS_HEADER header;
            switch (cmd)
            {
                case REQ_TYPE.GET_OBJECT:
                    switch (subCmd)
                    {
                        case SUB_REQ_TYPE.ALL_OBJECT:
                            // ALL_OBJECT sends an empty GetObjectReq root element; the reply is
                            // parsed by OnGetObject.
                            request = new XDocument(new XElement("GetObjectReq", ""));
                            header = new CS_HEADER()
                            {
                                SessID = base.SessionID,
                                SeqID = seq,
                                Command = REQ_TYPE.GET_OBJECT,
                                SubCommand = SUB_REQ_TYPE.ALL_OBJECT
                            };

                            Send(header, request);
                            break;

                        case SUB_REQ_TYPE.DEVICE:
                            // DEVICE adds a Type child with value 1 to the same root; its reply
                            // goes through the same OnGetObject parsing as ALL_OBJECT.
                            request = new XDocument(
                                new XElement("GetObjectReq",
                                    new XElement("Type", 1)));
                            header = new CS_HEADER()
                            {
                                SessID = base.SessionID,
                                SeqID = seq,
                                Command = REQ_TYPE.GET_OBJECT,
                                SubCommand = SUB_REQ_TYPE.DEVICE
                            };

                            Send(header, request);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Sends a caller-built XML body for the media commands, stamping seq into the header
        /// exactly as the other overload does. Any cmd other than the three handled cases is
        /// ignored, and nothing is sent for it.
        /// </summary>
        public void RequestXml(REQ_TYPE cmd, SUB_REQ_TYPE subCmd, XDocument xmlBody, UInt32 seq)
        {
            CS_HEADER header;
            switch (cmd)
            {
                case REQ_TYPE.MEDIA_OPEN:
                    header = new CS_HEADER()
                    {
                        SessID = SessionID,
                        SeqID = seq,
                        Command = REQ_TYPE.MEDIA_OPEN,       //MEDIA_INFO_OPEN
                        SubCommand = SUB_REQ_TYPE.NONE
                    };

                    Send(header, xmlBody);
                    break;
                case REQ_TYPE.MEDIA_CLOSE:
                    header = new CS_HEADER()
                    {
                        SessID = 0,
                        SeqID = seq,
                        Command = REQ_TYPE.MEDIA_CLOSE,       //MEDIA_INFO_CLOSE
                        SubCommand = SUB_REQ_TYPE.NONE
                    };

                    Send(header, xmlBody);
                    break;
                case REQ_TYPE.MEDIA_CONTROL:
                    header = new CS_HEADER()
                    {
                        SessID = SessionID,
                        SeqID = seq,
                        Command = REQ_TYPE.MEDIA_CONTROL,       //MEDIA_CONTROL
                        SubCommand = SUB_REQ_TYPE.NONE
                    };

                    Send(header, xmlBody);
                    break;
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Forwards the socket's connect result unchanged to Response subscribers first. Then, only
        /// on Connect_OK, it sends the login request, so subscribers see Connect_OK before any
        /// Authenticate_OK or Authenticate_Failed.
        /// </summary>
        void OnConnect(StateObject state)
        {
            if (this.deviceResponse != null)
                this.deviceResponse(state.EventArgs);

            if (state.EventArgs.ResponseCode == ResponseCode.Connect_OK)
            {
                this.Authenticate();
            }
        }

        /// <summary>
        /// Passes the socket's disconnect notice to Response subscribers. No session state such as
        /// SessionID or Units is reset here.
        /// </summary>
        void OnDisconnect(StateObject state)
        {
            if (this.deviceResponse != null)
                this.deviceResponse(state.EventArgs);
        }

        /// <summary>
        /// Reply path for requests sent through Send. Packets that are not a CS_HEADER are dropped.
        /// Dispatch is by header.Command, and commands without a case below, MEDIA_CONTROL among
        /// them, raise no event.
        /// </summary>
        void OnResponse(StateObject state)
        {
            CS_HEADER header = state.Packet as CS_HEADER;

            if (header == null)
                return;

            // Logs every reply's command before dispatch, including commands with no case below.
            DebugHelper.WriteLine("[ControlSession.OnResponse]" + header.Command);

            switch (header.Command)
            {
                case REQ_TYPE.LOG_IN:
                    this.OnAuthenticate(header);
                    break;
                case REQ_TYPE.GET_OBJECT:
                    this.OnGetObject(header);
                    break;
                case REQ_TYPE.MEDIA_OPEN:
                    this.OnMediaOpen(header);
                    break;
                case REQ_TYPE.MEDIA_CLOSE:
                    this.OnMediaClose(header);
                    break;
            }
        }

        /// <summary>
        /// Unsolicited notices from the server arrive here with their event code in the Command
        /// field, so it is reinterpreted as EVENT_TYPE. Only DEVICE_CONNECT and DEVICE_DISCONNECT
        /// are acted on, and both go to the same parser of DEVICE and CAMERA elements.
        /// </summary>
        void OnEvent(StateObject state)
        {
            CS_HEADER header = state.Packet as CS_HEADER;

            if (header == null)
                return;

            DebugHelper.WriteLine("[ControlSession.OnEvent]" + ((EVENT_TYPE)header.Command).ToString());
            switch ((EVENT_TYPE)(header.Command))
            {
                case EVENT_TYPE.DEVICE_CONNECT:
                case EVENT_TYPE.DEVICE_DISCONNECT:
                    this.OnDeviceConnectDisconnect(header);
                    break;
            }
        }
        #endregion
        
        #region Private method
        /// <summary>
        /// Handles the login reply. The body is parsed before the result code is checked, so it
        /// must be well-formed XML in both cases. A non-zero ResCode raises Authenticate_Failed
        /// with the body as Data and then disconnects. A zero ResCode stores the server-assigned
        /// SessID and raises Authenticate_OK with no Data.
        /// </summary>
        void OnAuthenticate(CS_HEADER header)
        {
            XDocument body = BytesToXDoc(header.GetBody(false));

            if (header.ResCode != 0)
            {
                //인증 실패 event
                if (this.deviceResponse != null)
                {
                    this.deviceResponse(new DeviceEventArgs()
                    {
                        Seq = header.SeqID,
                        ResponseCode = ResponseCode.Authenticate_Failed,
                        Data = body,
                        Command = (UInt16)header.Command,
                        SubCommand = (UInt16)header.SubCommand
                    });
                }

                // Subscribers receive Authenticate_Failed before Disconnect is called.
                Disconnect();
            }
            else
            {
                // Every later request that stamps SessionID into its header depends on this
                // assignment.
                SessionID = header.SessID;

                if (this.deviceResponse != null)
                {
                    this.deviceResponse(new DeviceEventArgs()
                    {
                        Seq = header.SeqID,
                        ResponseCode = ResponseCode.Authenticate_OK,                        
                        Command = (UInt16)header.Command,
                        SubCommand = (UInt16)header.SubCommand
                    });
                }
            }
        }

        /// <summary>
        /// Handles the object-list reply. On a non-zero ResCode it raises ObjectList_Failed without
        /// Data and keeps the connection open. On success it builds one list with every DEVICE
        /// element as a CS_Device followed by every CAMERA element as a CS_Camera, each group in
        /// document order. It then replaces Units with that list and raises ObjectList_OK with the
        /// list as Data.
        /// </summary>
        void OnGetObject(CS_HEADER header)
        {
            XDocument body = BytesToXDoc(header.GetBody(false));

            if (header.ResCode != 0)
            {
                if (this.deviceResponse != null)
                {
                    this.deviceResponse(new DeviceEventArgs()
                    {
                        Seq = header.SeqID,
                        ResponseCode = ResponseCode.ObjectList_Failed,
                        Command = (UInt16)header.Command,
                        SubCommand = (UInt16)header.SubCommand
                    });
                }
            }
            else
            {
                #region 장치정보 파싱

                List<CS_Unit> list = new List<CS_Unit>();

                // Descendants finds DEVICE elements at any depth. Each field's Descendants("UNIT")
                // likewise searches the whole DEVICE subtree and takes the first match. First()
                // throws InvalidOperationException when a UNIT child is absent, and casting a
                // missing XElement to a value type throws ArgumentNullException. Every numeric or
                // boolean field is therefore required, while string fields simply become null when
                // absent.
                var dList = from device in body.Descendants("DEVICE")
                            select new CS_Device()
                            {

                                // Status is read as Int32, narrowed to Int16 and then cast to
                                // UNIT_STATUS. The text 3 becomes status 3, while in the default
                                // unchecked context 70000 would wrap to 4464. Each time-zone date
                                // part is parsed from its text with Convert.ToUInt16, so "12"
                                // gives 12, a non-numeric value throws FormatException and a value
                                // above 65535 throws OverflowException. The wire element for the
                                // weekday is DayofWeek with a lower-case o, and XML names are
                                // case-sensitive.
                                BaseType = (UInt32)device.Descendants("UNIT").Elements("BaseType").First(),
                                UID = (UInt32)device.Descendants("UNIT").Elements("UID").First(),
                                Type = (UInt32)device.Descendants("UNIT").Elements("Type").First(),
                                ParentUID = (UInt32)device.Descendants("UNIT").Elements("ParentUID").First(),
                                Name = (String)device.Descendants("UNIT").Elements("Name").First(),
                                NameExt = (String)device.Descendants("UNIT").Elements("NameExt").First(),
                                Description = (String)device.Descendants("UNIT").Elements("Description").First(),
                                Status = (UNIT_STATUS)(Int16)(Int32)device.Descendants("UNIT").Elements("Status").First(),
                                TZInfo = new CS_TZInfo()
                                {
                                    Bias = (Int32)device.Descendants("TZ_INFO").Elements("Bias").FirstOrDefault(),
                                    StandardBias = (Int32)device.Descendants("TZ_INFO").Elements("StandardBias").FirstOrDefault(),
                                    DaylightBias = (Int32)device.Descendants("TZ_INFO").Elements("DaylightBias").FirstOrDefault(),
                                    StandardDate = new CS_StandardDate()
                                    {
                                        Year = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("STANDARD_DATE").Elements("Year").First().Value),
                                        Month = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("STANDARD_DATE").Elements("Month").First().Value),
                                        DayOfWeek = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("STANDARD_DATE").Elements("DayofWeek").First().Value),
                                        Day = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("STANDARD_DATE").Elements("Day").First().Value),
                                        Hour = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("STANDARD_DATE").Elements("Hour").First().Value),
                                        Minute = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("STANDARD_DATE").Elements("Minute").First().Value),
                                        Second = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("STANDARD_DATE").Elements("Second").First().Value),
                                        Milliseconds = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("STANDARD_DATE").Elements("Milliseconds").First().Value)
                                    },
                                    DaylightDate = new CS_DaylightDate()
                                    {
                                        Year = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("DAYLIGHT_DATE").Elements("Year").First().Value),
                                        Month = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("DAYLIGHT_DATE").Elements("Month").First().Value),
                                        DayOfWeek = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("DAYLIGHT_DATE").Elements("DayofWeek").First().Value),
                                        Day = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("DAYLIGHT_DATE").Elements("Day").First().Value),
                                        Hour = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("DAYLIGHT_DATE").Elements("Hour").First().Value),
                                        Minute = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("DAYLIGHT_DATE").Elements("Minute").First().Value),
                                        Second = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("DAYLIGHT_DATE").Elements("Second").First().Value),
                                        Milliseconds = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("DAYLIGHT_DATE").Elements("Milliseconds").First().Value)
                                    }
                                },
                                OID = (String)device.Element("OID"),
                                Name2 = (String)device.Element("Name2"),
                                DevType = (UInt32)device.Element("DevType"),
                                VendorName = (String)device.Element("VendorName"),
                                ModelName = (String)device.Element("ModelName"),
                                MACAddress = (String)device.Element("MACAddress"), // [CS_Device]
                                AddressType = (UInt32)device.Element("AddressType"),
                                Address = (String)device.Element("Address"),
                                DevicePort = (Int32)device.Element("DevicePort"),
                                HTTPPort = (Int32)device.Element("HTTPPort"), // [CS_Device]
                                DdnsID = (String)device.Element("DdnsID"),
                                UserID = (String)device.Element("UserID"),
                                Password = (String)device.Element("Password"),
                                Disable = (Boolean)device.Element("Disable"),
                                UnitCap = (UInt64)device.Element("UnitCap"),
                                Version = (String)device.Element("Version"),
                                Priority = (Int32)device.Element("Priority")
                            };

                // The query is deferred, so the projection, and any parsing exception from it,
                // runs during this loop. An exception here propagates out before Units is touched,
                // and the previous list stays in place.
                foreach (CS_Unit device in dList)
                {
                    list.Add(device);
                }

                #endregion

                #region 카메라정보 파싱

                // Cameras use the same UNIT lookups and required-field rules as devices, without
                // TZ_INFO. Status, TalkBitsPerSample and TalkChannel go through the same
                // Int32-to-Int16 narrowing. CameraAngle is converted with XmlConvert rules, so it
                // expects a period as the decimal separator whatever the current culture.
                var cList = from camera in body.Descendants("CAMERA")
                            select new CS_Camera()
                            {
                                BaseType = (UInt32)camera.Descendants("UNIT").Elements("BaseType").First(),
                                UID = (UInt32)camera.Descendants("UNIT").Elements("UID").First(),
                                Type = (UInt32)camera.Descendants("UNIT").Elements("Type").First(),
                                ParentUID = (UInt32)camera.Descendants("UNIT").Elements("ParentUID").First(),
                                Name = (String)camera.Descendants("UNIT").Elements("Name").First(),
                                NameExt = (String)camera.Descendants("UNIT").Elements("NameExt").First(),
                                Description = (String)camera.Descendants("UNIT").Elements("Description").First(),
                                Status = (UNIT_STATUS)(Int16)(Int32)camera.Descendants("UNIT").Elements("Status").First(),
                                OID = (String)camera.Element("OID"),
                                Name2 = (String)camera.Element("Name2"),
                                VideoOn = (Boolean)camera.Element("VideoOn"), // [CS_Camera]
                                AudioOn = (Boolean)camera.Element("AudioOn"), // [CS_Camera]
                                VideoUID = (UInt32)camera.Element("VideoUID"), // [CS_Camera]
                                VideoUID_L = (UInt32)camera.Element("VideoUID_L"), // [CS_Camera]
                                CurVideoUID = (UInt32)camera.Element("CurVideoUID"), // [CS_Camera]
                                VideoUID2 = (UInt32)camera.Element("VideoUID2"), // [CS_Camera]
                                CameraType = (UInt32)camera.Element("CameraType"), // [CS_Camera]
                                CameraAngle = (float)camera.Element("CameraAngle"), // [CS_Camera]
                                UnitCap = (UInt64)camera.Element("UnitCap"),
                                PtzCap = (CS_PTZ_CAP)(UInt32)camera.Element("PtzCap"), // [CS_Camera]
                                PlayCap = (UInt32)camera.Element("PlayCap"), // [CS_Camera]
                                SpeedCap = (UInt32)camera.Element("SpeedCap"), // [CS_Camera]
                                SpeedSlowCap = (UInt32)camera.Element("SpeedSlowCap"), // [CS_Camera]
                                ResolutionCap = (UInt32)camera.Element("ResolutionCap"), // [CS_Camera]
                                FrameRateCap = (UInt32)camera.Element("FrameRateCap"), // [CS_Camera]
                                QualityCap = (UInt32)camera.Element("QualityCap"), // [CS_Camera]
                                VideoCodec = (UInt32)camera.Element("VideoCodec"), // [CS_Camera]
                                AudioCodec = (UInt32)camera.Element("AudioCodec"), // [CS_Camera]
                                TalkCodec = (UInt32)camera.Element("TalkCodec"), // [CS_Camera]
                                TalkSampleRate = (Int32)camera.Element("TalkSampleRate"), // [CS_Camera]
                                TalkBitsPerSample = (Int16)(Int32)camera.Element("TalkBitsPerSample"), // [CS_Camera]
                                TalkChannel = (Int16)(Int32)camera.Element("TalkChannel"), // [CS_Camera]
                                TalkFrameSize = (Int32)camera.Element("TalkFrameSize") // [CS_Camera]
                            };

                // Cameras are appended after all devices. Each entry is stored as a CS_Unit, so a
                // consumer that needs camera fields has to test the runtime type of each entry.
                foreach (CS_Unit camera in cList)
                {
                    list.Add(camera);
                }

                #endregion

                // These two steps run only after both queries have completed, so a parse failure
                // cannot leave Units half-filled. The list is replaced, not merged, so units
                // absent from this reply disappear from it.
                this.units.Clear();
                this.units.AddRange(list);

                if (this.deviceResponse != null)
                {
                    // Data is the local list, a different instance from Units that holds the same
                    // entries at this moment.
                    this.deviceResponse(new DeviceEventArgs()
                    {
                        Seq = header.SeqID,
                        ResponseCode = ResponseCode.ObjectList_OK,
                        Data = list,
                        Command = (UInt16)header.Command,
                        SubCommand = (UInt16)header.SubCommand
                    });
                }
            }
        }

        /// <summary>
        /// Handles DEVICE_CONNECT and DEVICE_DISCONNECT notices. The body is parsed first, so it
        /// must be well-formed XML, and a non-zero ResCode then drops the notice without raising
        /// any event. Otherwise the units are parsed as in OnGetObject, but the list is raised on
        /// Event with EventCode.ObjectEvent. Units is left unchanged, so the changed units reach
        /// subscribers only through this event.
        /// </summary>
        void OnDeviceConnectDisconnect(CS_HEADER header)
        {
            XDocument body = BytesToXDoc(header.GetBody(false));

            if (header.ResCode != 0)
            {
                //장치의 변경사항 emitting 실패
            }
            else
            {
                #region 파싱

                List<CS_Unit> list = new List<CS_Unit>();

                // Same DEVICE projection and required-field rules as in OnGetObject; a change to
                // the wire format has to be made in both places.
                var dList = from device in body.Descendants("DEVICE")
                            select new CS_Device()
                            {

                                BaseType = (UInt32)device.Descendants("UNIT").Elements("BaseType").First(),
                                UID = (UInt32)device.Descendants("UNIT").Elements("UID").First(),
                                Type = (UInt32)device.Descendants("UNIT").Elements("Type").First(),
                                ParentUID = (UInt32)device.Descendants("UNIT").Elements("ParentUID").First(),
                                Name = (String)device.Descendants("UNIT").Elements("Name").First(),
                                NameExt = (String)device.Descendants("UNIT").Elements("NameExt").First(),
                                Description = (String)device.Descendants("UNIT").Elements("Description").First(),
                                Status = (UNIT_STATUS)(Int16)(Int32)device.Descendants("UNIT").Elements("Status").First(),
                                TZInfo = new CS_TZInfo()
                                {
                                    Bias = (Int32)device.Descendants("TZ_INFO").Elements("Bias").FirstOrDefault(),
                                    StandardBias = (Int32)device.Descendants("TZ_INFO").Elements("StandardBias").FirstOrDefault(),
                                    DaylightBias = (Int32)device.Descendants("TZ_INFO").Elements("DaylightBias").FirstOrDefault(),
                                    StandardDate = new CS_StandardDate()
                                    {
                                        Year = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("STANDARD_DATE").Elements("Year").First().Value),
                                        Month = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("STANDARD_DATE").Elements("Month").First().Value),
                                        DayOfWeek = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("STANDARD_DATE").Elements("DayofWeek").First().Value),
                                        Day = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("STANDARD_DATE").Elements("Day").First().Value),
                                        Hour = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("STANDARD_DATE").Elements("Hour").First().Value),
                                        Minute = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("STANDARD_DATE").Elements("Minute").First().Value),
                                        Second = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("STANDARD_DATE").Elements("Second").First().Value),
                                        Milliseconds = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("STANDARD_DATE").Elements("Milliseconds").First().Value)
                                    },
                                    DaylightDate = new CS_DaylightDate()
                                    {
                                        Year = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("DAYLIGHT_DATE").Elements("Year").First().Value),
                                        Month = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("DAYLIGHT_DATE").Elements("Month").First().Value),
                                        DayOfWeek = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("DAYLIGHT_DATE").Elements("DayofWeek").First().Value),
                                        Day = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("DAYLIGHT_DATE").Elements("Day").First().Value),
                                        Hour = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("DAYLIGHT_DATE").Elements("Hour").First().Value),
                                        Minute = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("DAYLIGHT_DATE").Elements("Minute").First().Value),
                                        Second = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("DAYLIGHT_DATE").Elements("Second").First().Value),
                                        Milliseconds = Convert.ToUInt16(device.Descendants("TZ_INFO").Descendants("DAYLIGHT_DATE").Elements("Milliseconds").First().Value)
                                    }
                                },
                                OID = (String)device.Element("OID"),
                                Name2 = (String)device.Element("Name2"),
                                DevType = (UInt32)device.Element("DevType"),
                                VendorName = (String)device.Element("VendorName"),
                                ModelName = (String)device.Element("ModelName"),
                                MACAddress = (String)device.Element("MACAddress"), // [CS_Device]
                                AddressType = (UInt32)device.Element("AddressType"),
                                Address = (String)device.Element("Address"),
                                DevicePort = (Int32)device.Element("DevicePort"),
                                HTTPPort = (Int32)device.Element("HTTPPort"), // [CS_Device]
                                DdnsID = (String)device.Element("DdnsID"),
                                UserID = (String)device.Element("UserID"),
                                Password = (String)device.Element("Password"),
                                Disable = (Boolean)device.Element("Disable"),
                                UnitCap = (UInt64)device.Element("UnitCap"),
                                Version = (String)device.Element("Version"),
                                Priority = (Int32)device.Element("Priority")
                            };

                foreach (CS_Unit device in dList)
                {
                    list.Add(device);
                }

                // Same CAMERA projection as in OnGetObject; cameras again follow all devices in
                // the list.
                var cList = from camera in body.Descendants("CAMERA")
                            select new CS_Camera()
                            {
                                BaseType = (UInt32)camera.Descendants("UNIT").Elements("BaseType").First(),
                                UID = (UInt32)camera.Descendants("UNIT").Elements("UID").First(),
                                Type = (UInt32)camera.Descendants("UNIT").Elements("Type").First(),
                                ParentUID = (UInt32)camera.Descendants("UNIT").Elements("ParentUID").First(),
                                Name = (String)camera.Descendants("UNIT").Elements("Name").First(),
                                NameExt = (String)camera.Descendants("UNIT").Elements("NameExt").First(),
                                Description = (String)camera.Descendants("UNIT").Elements("Description").First(),
                                Status = (UNIT_STATUS)(Int16)(Int32)camera.Descendants("UNIT").Elements("Status").First(),
                                OID = (String)camera.Element("OID"),
                                Name2 = (String)camera.Element("Name2"),
                                VideoOn = (Boolean)camera.Element("VideoOn"), // [CS_Camera]
                                AudioOn = (Boolean)camera.Element("AudioOn"), // [CS_Camera]
                                VideoUID = (UInt32)camera.Element("VideoUID"), // [CS_Camera]
                                VideoUID_L = (UInt32)camera.Element("VideoUID_L"), // [CS_Camera]
                                CurVideoUID = (UInt32)camera.Element("CurVideoUID"), // [CS_Camera]
                                VideoUID2 = (UInt32)camera.Element("VideoUID2"), // [CS_Camera]
                                CameraType = (UInt32)camera.Element("CameraType"), // [CS_Camera]
                                CameraAngle = (float)camera.Element("CameraAngle"), // [CS_Camera]
                                UnitCap = (UInt64)camera.Element("UnitCap"),
                                PtzCap = (CS_PTZ_CAP)(UInt32)camera.Element("PtzCap"), // [CS_Camera]
                                PlayCap = (UInt32)camera.Element("PlayCap"), // [CS_Camera]
                                SpeedCap = (UInt32)camera.Element("SpeedCap"), // [CS_Camera]
                                SpeedSlowCap = (UInt32)camera.Element("SpeedSlowCap"), // [CS_Camera]
                                ResolutionCap = (UInt32)camera.Element("ResolutionCap"), // [CS_Camera]
                                FrameRateCap = (UInt32)camera.Element("FrameRateCap"), // [CS_Camera]
                                QualityCap = (UInt32)camera.Element("QualityCap"), // [CS_Camera]
                                VideoCodec = (UInt32)camera.Element("VideoCodec"), // [CS_Camera]
                                AudioCodec = (UInt32)camera.Element("AudioCodec"), // [CS_Camera]
                                TalkCodec = (UInt32)camera.Element("TalkCodec"), // [CS_Camera]
                                TalkSampleRate = (Int32)camera.Element("TalkSampleRate"), // [CS_Camera]
                                TalkBitsPerSample = (Int16)(Int32)camera.Element("TalkBitsPerSample"), // [CS_Camera]
                                TalkChannel = (Int16)(Int32)camera.Element("TalkChannel"), // [CS_Camera]
                                TalkFrameSize = (Int32)camera.Element("TalkFrameSize") // [CS_Camera]
                            };

                foreach (CS_Unit camera in cList)
                {
                    list.Add(camera);
                }

                #endregion

                // Command in the args carries the EVENT_TYPE value as a UInt16, which lets
                // subscribers tell a connect notice from a disconnect notice.
                if (this.deviceEvent != null)
                {
                    this.deviceEvent(new DeviceEventArgs()
                    {
                        Seq = header.SeqID,
                        EventCode = EventCode.ObjectEvent,
                        Data = list,
                        Command = (UInt16)header.Command,
                        SubCommand = (UInt16)header.SubCommand
                    });
                }
            }
        }

        /// <summary>
        /// Handles the MEDIA_OPEN reply. Failure raises MediaOpen_Failed with the raw body as Data
        /// and disconnects the whole control session. Success overwrites SessionID with the reply's
        /// SessID and raises MediaOpen_OK with a MediaItem built from the reply.
        /// </summary>
        void OnMediaOpen(CS_HEADER header)
        {
            XDocument body = BytesToXDoc(header.GetBody(false));

            if (header.ResCode != 0)
            {
                if (this.deviceResponse != null)
                {
                    this.deviceResponse(new DeviceEventArgs()
                    {
                        Seq = header.SeqID,
                        ResponseCode = ResponseCode.MediaOpen_Failed,
                        Data = body,
                        Command = (UInt16)header.Command,
                        SubCommand = (UInt16)header.SubCommand
                    });
                }

                Disconnect();
            }
            else
            {
                SessionID = header.SessID;

                // XDocument.Elements yields only the root element, so this matches only when the
                // root itself is named MediaRequest. Any other root leaves the sequence empty, and
                // the First() calls below throw InvalidOperationException. The query is deferred,
                // so each First() re-runs it and reads the same first element again.
                var reqList = from item in body.Elements("MediaRequest")
                              select new CS_MediaRequest()
                              {
                                  CamUID = (UInt32)item.Element("CamUID"),
                                  VideoUID = (UInt32)item.Element("VideoUID"),
                                  MediaID = (UInt32)item.Element("MediaID")
                              };

                // MediaItem생성하여 상위로 올림.
                MediaItem mediaItem = new MediaItem()
                {
                    CameraUID = reqList.First().CamUID,
                    VideoUID = reqList.First().VideoUID,
                    MediaID = reqList.First().MediaID,
                };

                // Data holds a MediaItem here but the XML body on failure, so subscribers have to
                // check ResponseCode before casting Data.
                if (this.deviceResponse != null)
                {
                    this.deviceResponse(new DeviceEventArgs()
                    {
                        Seq = header.SeqID,
                        ResponseCode = ResponseCode.MediaOpen_OK,
                        Data = mediaItem,
                        Command = (UInt16)header.Command,
                        SubCommand = (UInt16)header.SubCommand
                    });
                }
            }
        }

        /// <summary>
        /// Handles the MEDIA_CLOSE reply. The MediaItem is built before the result check, so both
        /// MediaClose_OK and MediaClose_Failed carry it, and failure also disconnects the session.
        /// SessionID is not changed here.
        /// </summary>
        void OnMediaClose(CS_HEADER header)
        {
            XDocument body = BytesToXDoc(header.GetBody(false));

            // DefaultIfEmpty substitutes a default-constructed CS_MediaRequest when the root is
            // not MediaRequest, so an unexpected root yields a MediaItem built from that object
            // instead of throwing. A MediaRequest root that lacks CamUID, VideoUID or MediaID
            // still throws on the UInt32 cast.
            var reqList = (from item in body.Elements("MediaRequest")
                          select new CS_MediaRequest()
                          {
                              CamUID = (UInt32)item.Element("CamUID"),
                              VideoUID = (UInt32)item.Element("VideoUID"),
                              MediaID = (UInt32)item.Element("MediaID")
                          }).DefaultIfEmpty(new CS_MediaRequest());

            MediaItem mediaItem = new MediaItem()
            {
                CameraUID = reqList.First().CamUID,
                VideoUID = reqList.First().VideoUID,
                MediaID = reqList.First().MediaID,
            };

            if (header.ResCode != 0)
            {
                if (this.deviceResponse != null)
                {
                    this.deviceResponse(new DeviceEventArgs()
                    {
                        Seq = header.SeqID,
                        ResponseCode = ResponseCode.MediaClose_Failed,
                        Data = mediaItem,
                        Command = (UInt16)header.Command,
                        SubCommand = (UInt16)header.SubCommand
                    });
                }

                Disconnect();
            }
            else
            {
                if (this.deviceResponse != null)
                {
                    this.deviceResponse(new DeviceEventArgs()
                    {
                        Seq = header.SeqID,
                        ResponseCode = ResponseCode.MediaClose_OK,
                        Data = mediaItem,
                        Command = (UInt16)header.Command,
                        SubCommand = (UInt16)header.SubCommand
                    });
                }
            }
        }

        /// <summary>
        /// Serializes the body with XDocument.Save. ToArray copies the whole buffer regardless of
        /// the stream position, and the stream is closed only after the bytes have been copied.
        /// </summary>
        byte[] XDocToBytes(XDocument xmlBody)
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            xmlBody.Save(stream);
            byte[] xmlBytes = stream.ToArray();
            stream.Close();

            return xmlBytes;
        }

        /// <summary>
        /// Parses a reply body. XDocument.Load detects the text encoding from the bytes and throws
        /// XmlException for an empty or malformed body, which propagates out of whichever handler
        /// called it.
        /// </summary>
        XDocument BytesToXDoc(byte[] bytes)
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream(bytes);
            return XDocument.Load(stream);
        }

        /// <summary>
        /// Frames every outgoing request: the fields set below overwrite whatever the caller put in
        /// the header, BodySize comes from the serialized XML, and the header bytes are followed
        /// directly by the body in one buffer. For a 120-byte body, BodySize is 120 and the buffer
        /// is CS_HEADER.Size + 120 bytes long, with the body starting at index CS_HEADER.Size.
        /// </summary>
        void Send(CS_HEADER header, XDocument xmlBody)
        {
            byte[] xmlBytes = XDocToBytes(xmlBody);

            // Fixed marker written into every outgoing header, along with the ResCode of 0 and
            // BodyType X_REQUEST set below.
            header.Delimeter = new byte[] { 0x54, 0x53, 0x4D, 0x00 }; //TSM0
            header.ResCode = 0;
            header.BodyType = CS_PACKET_TYPE.X_REQUEST;
            // BodySize has to be set before GetHeader serializes the header, or the size sent
            // would not match the body that follows.
            header.BodySize = xmlBytes.Length;

            byte[] sendBytes = new byte[CS_HEADER.Size + xmlBytes.Length];
            header.GetHeader().CopyTo(sendBytes, 0);
            xmlBytes.CopyTo(sendBytes, CS_HEADER.Size);

            // The assembled buffer goes to the connection in one call; replies come back through
            // OnResponse.
            this.socketConnection.BeginSend(sendBytes);
        }
        #endregion
    }
}
