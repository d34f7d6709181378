/*
 * Holds the packet header and media header formats, plus plain data classes for devices, cameras,
 * videos, alarms, time zones and PTZ commands. A received packet is passed to CS_HEADER, which
 * keeps the raw bytes and parses the fixed 24-byte header. For media packets, CS_MEDIA_HEADER
 * parses the next 42 bytes, and its BitSplit field is unpacked by bit-mask properties; GetBody
 * then slices the payload after both headers. Every multi-byte field is read and written with
 * BitConverter, so it follows the host's byte order. Seq hands out sequence numbers from static
 * state under a lock, and CS_PtzControl is filled from an XElement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace DataMan
{
    /// <summary>
    /// One counter shared by all callers through static fields, whichever thread they run on.
    /// </summary>
    public class Seq
    {
        /// <summary>
        /// Last value handed out; it starts at 0, so the first Increment returns 1.
        /// </summary>
        private static uint seq = 0x0;
        /// <summary>
        /// Guards seq so that concurrent callers each get a distinct value within one cycle of the
        /// counter.
        /// </summary>
        private static object thisLock = new Object();

        public static uint Increment()
        {
            lock (thisLock)
            {
                // At uint.MaxValue the counter resets before it increments, so the value after
                // 4294967295 is 1 and 0 is never returned.
                if (seq == uint.MaxValue)
                    seq = 0x0;
                return ++seq;
            }
        }
    }

    /// <summary>
    ///  Media Video Header
    /// </summary>
    public class MEDIA_VIDEO_HEADER
    {
        public byte codec_type;
        public uint frame_size;
        public Int32 rec_time_high;
        public UInt16 frame_width;
        public UInt16 frame_height;
        /// <summary>
        /// Holds frame_type in its low three bits; the frame_type setter leaves the upper five bits
        /// as they were.
        /// </summary>
        public byte frame_type_frame_rate;

        /// get accessors and set accessors
        public byte frame_type
        {
            get
            {
                // For a stored byte of 0xA5 this returns 5.
                return (byte)(0x07 & frame_type_frame_rate);
            }
            set
            {
                // Values above 7 are cut to their low three bits, so 10 becomes 2.
                value &= 0x07;

                // Both branches clear the low three bits and keep the upper five. Starting from
                // 0xA5, setting 2 gives 0xA2 and setting 0 gives 0xA0.
                if (value != 0x00)
                    frame_type_frame_rate = (byte)((frame_type_frame_rate & 0xf8) | value);
                else
                    frame_type_frame_rate &= 0xf8;
            }
        }
        /// end of accessores
    }

    /// <summary>
    ///  CS_VideoInfo
    /// </summary>
    public class CS_VideoInfo
    {
        public uint UID;
        public UInt16 CodecCount;
        public UInt16 CurrentCodecID;

        /// <summary>
        /// Starts empty so callers can add codecs without a null check; CodecCount is a separate
        /// field and is not derived from this list.
        /// </summary>
        public List<CS_CodecInfo> CodecInfos = new List<CS_CodecInfo>();
    }

    /// <summary>
    /// The CS_HEADER class is for common request / response header structure
    /// </summary>
    public class CS_HEADER
    {
        /// <summary>
        /// The first four bytes of every packet. TCPConnection compares the first three against
        /// fixed values when a packet has an unknown body type.
        /// </summary>
        public byte[] Delimeter = new byte[4];
        public uint SessID;
        public uint SeqID;
        public REQ_TYPE Command;
        public SUB_REQ_TYPE SubCommand;
        public UInt16 ResCode;
        public CS_PACKET_TYPE BodyType;
        /// <summary>
        /// Number of bytes after the 24-byte header. For media packets this count includes the
        /// 42-byte media header, as GetBody's arithmetic shows.
        /// </summary>
        public int BodySize;

        /// <summary>
        /// Raw bytes handed to the constructor: the header and, when the caller passes a whole
        /// packet, the body that GetMediaHeader and GetBody slice from.
        /// </summary>
        private byte[] buf = new byte[0];

        public CS_MEDIA_HEADER MediaHeader
        {
            get
            {
                // A new CS_MEDIA_HEADER is parsed from buf on every access, so each read of this
                // property reparses the bytes; non-media packets give null.
                if (BodyType != CS_PACKET_TYPE.B_MEDIA)
                    return null;

                return new CS_MEDIA_HEADER(GetMediaHeader());
            }
        }

        public static int Size
        {
            get
            {
                // Fixed header length: a 4-byte delimiter, two 4-byte IDs, four 2-byte fields and
                // a 4-byte body size.
                return 24;
            }
        }

        public int BufLength
        {
            get
            {
                return buf.Length;
            }
        }

        /// <summary>
        /// Leaves buf empty; set the fields and call GetHeader to produce outgoing bytes.
        /// </summary>
        public CS_HEADER()
        {
        }

        /// <summary>
        /// Copies the first cnt bytes of bytes and parses the header from them. With fewer than 24
        /// bytes, every field keeps its default value.
        /// </summary>
        public CS_HEADER(byte[] bytes, int cnt)
        {
            // setter
            Array.Resize(ref buf, 0);
            Append(bytes, cnt);
        }

        /// <summary>
        /// Appends cnt bytes to buf and returns the new length. Once buf holds at least 24 bytes,
        /// it reparses every header field from the start of buf. cnt must not exceed bytes.Length,
        /// or the copy throws.
        /// </summary>
        private int Append(byte[] bytes, int cnt)
        {
            byte[] temp = new byte[buf.Length + cnt];

            Buffer.BlockCopy(buf, 0, temp, 0, buf.Length);
            Buffer.BlockCopy(bytes, 0, temp, buf.Length, cnt);

            buf = temp;

            if (buf.Length >= Size)
            {
                Array.Copy(buf, Delimeter, 4);
                // These offsets must match GetHeader and Size; changing one layout without the
                // other breaks the round trip between parsing and serializing.
                SessID = BitConverter.ToUInt32(buf, 4);
                SeqID = BitConverter.ToUInt32(buf, 8);
                Command = (REQ_TYPE)BitConverter.ToUInt16(buf, 12);
                SubCommand = (SUB_REQ_TYPE)BitConverter.ToUInt16(buf, 14);
                ResCode = BitConverter.ToUInt16(buf, 16);
                BodyType = (CS_PACKET_TYPE)BitConverter.ToUInt16(buf, 18);
                BodySize = BitConverter.ToInt32(buf, 20);
            }

            return buf.Length;
        }

        /// <summary>
        /// Writes the fields into a new 24-byte array in the same layout Append parses. Enums are
        /// written as 2-byte values, so their underlying values must fit in a UInt16.
        /// </summary>
        public byte[] GetHeader()
        {
            byte[] temp = new byte[Size];
            Buffer.BlockCopy(Delimeter, 0, temp, 0, 4);
            BitConverter.GetBytes(SessID).CopyTo(temp, 4);
            BitConverter.GetBytes(SeqID).CopyTo(temp, 8);
            BitConverter.GetBytes((UInt16)Command).CopyTo(temp, 12);
            BitConverter.GetBytes((UInt16)SubCommand).CopyTo(temp, 14);
            BitConverter.GetBytes(ResCode).CopyTo(temp, 16);
            BitConverter.GetBytes((UInt16)BodyType).CopyTo(temp, 18);
            BitConverter.GetBytes(BodySize).CopyTo(temp, 20);

            return temp;
        }

        /// <summary>
        /// Returns a copy of the 42 bytes that follow the packet header, or null for non-media
        /// packets. buf must hold at least 66 bytes, or Buffer.BlockCopy throws.
        /// </summary>
        public byte[] GetMediaHeader()
        {
            if (BodyType != CS_PACKET_TYPE.B_MEDIA)
                return null;

            byte[] temp = new byte[CS_MEDIA_HEADER.Size];
            Buffer.BlockCopy(buf, Size, temp, 0, CS_MEDIA_HEADER.Size);
            return temp;
        }

        /// <summary>
        /// Returns a copy of the payload. Non-media packets give BodySize bytes from offset 24.
        /// Media packets skip the 42-byte media header. When XmlExtPktLen is nonzero and includeVAM
        /// is false, they also skip a 4-byte length and that many extension bytes.
        /// </summary>
        public byte[] GetBody(bool includeVAM=false)
        {
            if (BodyType == CS_PACKET_TYPE.B_MEDIA)
            {
                // MediaHeader parses a fresh media header from buf here just to read XmlExtPktLen.
                if (MediaHeader.XmlExtPktLen > 0 && !includeVAM)
                {
                    int offset = Size + CS_MEDIA_HEADER.Size;
                    int xmlExtSize = BitConverter.ToInt32(buf, offset);
                    // With BodySize 1000 and an extension length of 100, the payload is 1000 - 42
                    // - 4 - 100 = 854 bytes, starting at offset 24 + 42 + 4 + 100 = 170.
                    int size = BodySize - CS_MEDIA_HEADER.Size - 4 - xmlExtSize;
                    int off = offset + 4 + xmlExtSize;

                    byte[] temp = new byte[size];
                    Buffer.BlockCopy(buf, off, temp, 0, size);

                    return temp;
                }
                else
                {
                    // On this path the bytes start right after the media header, so any extension
                    // length and extension bytes stay at the front of the result.
                    byte[] temp = new byte[BodySize - CS_MEDIA_HEADER.Size];
                    Buffer.BlockCopy(buf, Size + CS_MEDIA_HEADER.Size, temp, 0, BodySize - CS_MEDIA_HEADER.Size);

                    return temp;
                }
            }
            else
            {
                byte[] temp = new byte[BodySize];
                Buffer.BlockCopy(buf, Size, temp, 0, BodySize);

                return temp;
            }
        }

        public override string ToString()
        {
            string s = "";

            // The delimiter bytes are shown as UTF-8 text.
            s += string.Format("Delimeter({0}) ", System.Text.Encoding.UTF8.GetString(Delimeter, 0, 4));
            s += string.Format("SessID({0}) ", SessID);
            s += string.Format("SeqID({0}) ", SeqID);
            s += string.Format("Command({0}) ", Command);
            s += string.Format("SubCommand({0}) ", SubCommand);
            s += string.Format("ResCode({0}) ", ResCode);
            s += string.Format("BodyType({0}) ", BodyType);
            s += string.Format("BodySize({0}) ", BodySize);

            return s;
        }
    }

    /// <summary>
    ///  CS_SystemTime
    /// </summary>
    public class CS_SystemTime
    {
        /// <summary>
        /// Year takes two bytes and the other fields one byte each, matching the 8 bytes the media
        /// header constructor reads at offsets 14 to 21.
        /// </summary>
        public Int16 Year;
        public byte Month;
        public byte Day;
        public byte Hour;
        public byte Minute;
        public byte Second;
        public byte DST;
    }

    /// <summary>
    ///  CS_MediaRequest
    /// </summary>
    public class CS_MediaRequest
    {
        public uint CamUID;
        public uint VideoUID;
        public uint MediaID;
    }

    /// <summary>
    /// The CS_MEDIA_HEADER class is for media header structure
    /// </summary>
    public class CS_MEDIA_HEADER
    {
        public uint MediaID;
        public uint UID;
        public STREAM_TYPE StreamType;
        public MEDIA_TYPE MediaType;
        public UInt16 Sequence;
        public CS_SystemTime RecTime;
        public uint TimeStamp;
        public CODEC_TYPE CodecType;
        public FRAME_TYPE FrameType;
        public byte IGroupCount;
        public byte PGroupCount;
        /// <summary>
        /// Packs five fields: Channel in bits 14–15, Sampling in bits 8–13, Bits in bits 4–7,
        /// ATCEnable in bits 2–3 and XmlExtPktLen in bits 0–1.
        /// </summary>
        public UInt16 BitSplit;
        public UInt16 FrameRate;
        public UInt16 Width;
        public UInt16 Height;

        public UInt16 Channel
        {
            // For BitSplit 0x4A35 the getters return Channel 1, Sampling 10, Bits 3, ATCEnable 1
            // and XmlExtPktLen 1.
            get { return (UInt16)((BitSplit & 0xc000) >> 14); }
            // value is not masked, but the shift by 14 moves any bits above its low two past bit
            // 15, and the UInt16 cast drops them.
            set { BitSplit = (UInt16)((BitSplit & 0x3fff) | (value << 14)); }
        }
        public UInt16 Sampling
        {
            get { return (UInt16)((BitSplit & 0x3f00) >> 8); }
            // This setter and the next two clear their own slice, mask value to the slice width
            // and OR it in, leaving the other fields of BitSplit unchanged.
            set { BitSplit = (UInt16)((BitSplit & 0xc0ff) | ((value & 0x3f) << 8)); }
        }
        public UInt16 Bits
        {
            get { return (UInt16)((BitSplit & 0x00f0) >> 4); }
            set { BitSplit = (UInt16)((BitSplit & 0xff0f) | ((value & 0x0f) << 4)); }
        }
        public UInt16 ATCEnable
        {
            get { return (UInt16)((BitSplit & 0x000c) >> 2);}
            set { BitSplit = (UInt16)((BitSplit & 0xfff3) | ((value & 0x03) << 2)); }
        }
        public UInt16 XmlExtPktLen
        {
            get { return (UInt16)(BitSplit & 0x0003);}
            set { BitSplit = (UInt16)((BitSplit & 0xfffc) | value); }
        }

        public static int Size
        {
            get
            {
                // The number of bytes the constructor reads. GetMediaHeader and GetBody also use
                // it as the distance from the end of the packet header to what follows.
                return 42;
            }
        }

        /// <summary>
        /// bytes must begin at the media header itself, as GetMediaHeader returns it, not at the
        /// start of the packet, and must hold at least 42 bytes.
        /// </summary>
        public CS_MEDIA_HEADER(byte[] bytes)
        {
            MediaID = BitConverter.ToUInt32(bytes, 0);
            UID = BitConverter.ToUInt32(bytes, 4);
            StreamType = (STREAM_TYPE)BitConverter.ToUInt16(bytes, 8);
            MediaType = (MEDIA_TYPE)BitConverter.ToUInt16(bytes, 10);
            Sequence = BitConverter.ToUInt16(bytes, 12);

            RecTime = new CS_SystemTime();
            RecTime.Year = BitConverter.ToInt16(bytes, 14);
            RecTime.Month = bytes[16];
            RecTime.Day = bytes[17];
            RecTime.Hour = bytes[18];
            RecTime.Minute = bytes[19];
            RecTime.Second = bytes[20];
            RecTime.DST = bytes[21];

            TimeStamp = BitConverter.ToUInt32(bytes, 22);
            // CodecType is read from four bytes at offset 26, while the other enums are read from
            // two.
            CodecType = (CODEC_TYPE)BitConverter.ToUInt32(bytes, 26);
            FrameType = (FRAME_TYPE)BitConverter.ToUInt16(bytes, 30);
            IGroupCount = bytes[32];
            PGroupCount = bytes[33];
            BitSplit = BitConverter.ToUInt16(bytes, 34);
            FrameRate = BitConverter.ToUInt16(bytes, 36);
            Width = BitConverter.ToUInt16(bytes, 38);
            Height = BitConverter.ToUInt16(bytes, 40);
        }
    }

    /// <summary>
    ///  CS_Unit
    /// </summary>
    public class CS_Unit
    {
        public uint BaseType;
        public uint UID;
        public uint Type;
        public int Depth;
        public uint ParentUID;
        public string Name;
        public string NameExt;
        public string Description;
        /// <summary>
        /// Stays NONE until a status is assigned.
        /// </summary>
        public UNIT_STATUS Status = UNIT_STATUS.NONE;
    };

    /// <summary>
    ///  CS_AlarmOut
    /// </summary>
    public class CS_AlarmOut : CS_Unit
    {
        public string OID;
        public ulong UnitCap;
        public int EventStatus;
    }

    /// <summary>
    ///  CS_CameraUIDDevice
    /// </summary>
    public class CS_CameraUIDDevice
    {
        public uint UID;
    }

    /// <summary>
    ///  CS_CameraUID
    /// </summary>
    public class CS_CameraUID
    {
        public int UID;
    }

    /// <summary>
    ///  CS_AlarmIn
    /// </summary>
    public class CS_AlarmIn : CS_Unit
    {
        public string OID;
        public ulong UnitCap;
        public List<CS_CameraUID> CameraUIDs = new List<CS_CameraUID>();
        public List<CS_CameraUIDDevice> CameraUIDDeives = new List<CS_CameraUIDDevice>();
    }

    /// <summary>
    ///  CS_CameraResolution
    /// </summary>
    public class CS_CameraResolution
    {
        public UInt16 Width;
        public UInt16 Height;
    }

    /// <summary>
    ///  CS_FrameRate
    /// </summary>
    public class CS_FrameRate
    {
        public UInt16 FrameRate;
    }

    /// <summary>
    ///  CS_CodecInfo
    /// </summary>
    public class CS_CodecInfo
    {
        public UInt16 CodecID;
        public uint ChangedType; // CodecChangedInfo enum.
        public UInt16 QualityCount;
        public UInt16 QualityValue;
        public UInt16 FrameRateCount;
        public UInt16 FrameRateValue;
        public UInt16 ResolutionCount;
        public UInt16 ResolutionValue;

        public List<CS_FrameRate> FrameRates = new List<CS_FrameRate>();
        public List<CS_CameraResolution> CameraResolutions = new List<CS_CameraResolution>();
    }

    /// <summary>
    ///  CS_Video
    /// </summary>
    public class CS_Video : CS_Unit
    {
        public string OID;
        public ulong UnitCap;
        public uint ResolutionCap;
        public uint FrameRateCap;
        public uint QualityCap;
        public uint VideoCodec;

        public CS_VideoInfo VideoInfo;
    }

    /// <summary>
    ///  CS_Preset
    /// </summary>
    public class CS_Preset
    {
        public int Index;
        public string Name;
        public float Pan;
        public float Tilt;
        public float Zoom;
    }

    /// <summary>
    ///  CS_Camera
    /// </summary>
    public class CS_Camera : CS_Unit
    {
        public string OID;
        public string Name2;
        public bool VideoOn;
        public bool AudioOn;
        public uint VideoUID;
        public uint VideoUID_L;
        public uint CurVideoUID;
        public uint VideoUID2;
        public uint CameraType;
        public float CameraAngle;
        public ulong UnitCap;
        public CS_PTZ_CAP PtzCap;
        public uint PlayCap;
        public uint SpeedCap;
        public uint SpeedSlowCap;
        public uint ResolutionCap;
        public uint FrameRateCap;
        public uint QualityCap;
        public uint VideoCodec;
        public uint AudioCodec;
        public uint TalkCodec;
        public int TalkSampleRate;
        public short TalkBitsPerSample;
        public short TalkChannel;
        public int TalkFrameSize;

        public List<CS_Preset> Presets = new List<CS_Preset>();
    }


    /// <summary>
    ///  Device - TimeZone Structure
    /// </summary>
    public class CS_DaylightDate
    {
        public UInt16 Year;
        public UInt16 Month;
        public UInt16 DayOfWeek;
        public UInt16 Day;
        public UInt16 Hour;
        public UInt16 Minute;
        public UInt16 Second;
        public UInt16 Milliseconds;
    };

    /// <summary>
    ///  Device - TimeZone Structure
    /// </summary>
    public class CS_StandardDate
    {
        public UInt16 Year;
        public UInt16 Month;
        public UInt16 DayOfWeek;
        public UInt16 Day;
        public UInt16 Hour;
        public UInt16 Minute;
        public UInt16 Second;
        public UInt16 Milliseconds;
    };

    /// <summary>
    ///  TimeZone Information Structure
    /// </summary>
    public class CS_TZInfo
    {
        public int Bias;                   // bias in minutes
        public string StandardName;        // reserved
        public CS_StandardDate StandardDate;// reserved
        public int StandardBias;           // bias in minutes
        public string DaylightName;        // reserved
        public CS_DaylightDate DaylightDate; // reserved
        public int DaylightBias;           // reserved
    };

    /// <summary>
    ///  CS_Device
    /// </summary>
    public class CS_Device : CS_Unit
    {
        public CS_TZInfo TZInfo;
        public string OID;
        public string Name2;
        public uint DevType;
        public string VendorName;
        public string ModelName;
        public string ModelType;
        public string MACAddress;
        public uint AddressType;
        public string Address;
        public int DevicePort;
        public int HTTPPort;
        public string DdnsID;
        public string UserID;
        public string Password;
        public bool Disable;
        public ulong UnitCap;
        public string Version;
        public int Priority;
    };

    /// <summary>
    /// The CS_GetObjectReq class is for CameraList and DeviceList.
    /// </summary>
    public class CS_GetObjectReq
    {
        public int Type;
        public List<CS_Device> Devices = new List<CS_Device>();
        public List<CS_Camera> Cameras = new List<CS_Camera>();
        public List<CS_Video> Videos = new List<CS_Video>();
        public List<CS_AlarmIn> AlarmIns = new List<CS_AlarmIn>();
        public List<CS_AlarmOut> AlarmOuts = new List<CS_AlarmOut>();
        public List<CS_VideoInfo> VideoInfos = new List<CS_VideoInfo>();
    }

    /// <summary>
    /// The CS_GetObjectsRes class is for CameraList and CameraStatus and DeviceList.
    /// </summary>
    public class CS_GetObjectRes
    {
        public List<CS_Device> Devices = new List<CS_Device>();
        public List<CS_Camera> Cameras = new List<CS_Camera>();
        public List<CS_Video> Videos = new List<CS_Video>();
        public List<CS_AlarmIn> AlarmIns = new List<CS_AlarmIn>();
        public List<CS_AlarmOut> AlarmOuts = new List<CS_AlarmOut>();
        public List<CS_VideoInfo> VideoInfos = new List<CS_VideoInfo>();
    }

    /// <summary>
    /// The CS_PtzControl class is for PTZ control
    /// </summary>
    public class CS_PtzControl
    {
        public static uint Size
        {
            get
            {
                return 40;
            }
        }

        /// <summary>
        /// The element type is the nested CS_PtzControl.CS_Preset declared below, which hides
        /// DataMan.CS_Preset inside this class.
        /// </summary>
        public List<CS_Preset> Presets = new List<CS_Preset>();
        
        public uint DeviceUID;
        public PTZ_COMMAND Command;
        public PTZ_ACTION Action;
        public int X1; // x of start point
        public int Y1; // y of start point
        public int X2; // x of end point
        public int Y2; // y of end point
        public int History;
        public int Speed;
        public float Pan;
        public float Tilt;
        public float Zoom;

        public CS_PtzControl() { }

        /// <summary>
        /// Reads each field with XElement's explicit conversions. A missing element for a numeric
        /// field makes its cast throw, so the XML must contain every numeric element read here.
        /// </summary>
        public CS_PtzControl(XElement x)
        {
            DeviceUID = (uint)x.Element("DeviceUID");
            // Command and Action are read as uint and then cast to their enum types.
            Command = (PTZ_COMMAND)(uint)x.Element("Command");
            Action = (PTZ_ACTION)(uint)x.Element("Action");
            X1 = (int)x.Element("X1");
            Y1 = (int)x.Element("Y1");
            X2 = (int)x.Element("X2");
            Y2 = (int)x.Element("Y2");
            History = (int)x.Element("History");
            Speed = (int)x.Element("Speed");
            // Builds one preset for each LIST_ITEM child; with no such children the list is empty.
            Presets = new List<CS_Preset>(x.Elements("LIST_ITEM").Select(preset => new CS_Preset(preset)));
            Pan = (float)x.Element("Pan");
            Tilt = (float)x.Element("Tilt");
            Zoom = (float)x.Element("Zoom");
        }

        public class CS_Preset
        {
            public uint Index { get; set; }
            public string Name { get; set; }

            public CS_Preset() { }

            public CS_Preset(XElement x)
            {
                Index = (uint)x.Element("Index");
                // Unlike Index, a missing Name element yields null instead of throwing.
                Name = (string)x.Element("Name");
            }
        }
    }
}
