/*
 * Checks the packet format without sockets. Packet and MediaBody build raw bytes at fixed offsets,
 * and CS_HEADER's parsing constructor must read back the header fields, the body and, for B_MEDIA
 * bodies, the media header and its bit fields. CS_PtzControl is checked by parsing a full
 * PtzControl XML element.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DataMan;
using Xunit;

namespace DataMan.Tests
{
    // The packet rules the sessions rest on: CS_HEADER, its media bodies, and CS_PtzControl.
    public class PacketTests
    {
        /// <summary>
        /// BodySize is set before GetHeader so the written header carries the length of the body
        /// that follows it.
        /// </summary>
        private static byte[] Packet(CS_HEADER header, byte[] body)
        {
            header.BodySize = body.Length;
            return header.GetHeader().Concat(body).ToArray();
        }

        /// <summary>
        /// Writes only chosen fields of a CS_MEDIA_HEADER.Size buffer, MediaID 7 at 0, MEDIA_TYPE
        /// at 10, year at 14, BitSplit at 34, width 352 at 38 and height 288 at 40, leaving the
        /// other bytes zero.
        /// </summary>
        private static byte[] MediaBody(UInt16 bitSplit, byte[] rest)
        {
            byte[] mediaHeader = new byte[CS_MEDIA_HEADER.Size];
            BitConverter.GetBytes(7u).CopyTo(mediaHeader, 0);
            BitConverter.GetBytes((UInt16)MEDIA_TYPE.VIDEO).CopyTo(mediaHeader, 10);
            BitConverter.GetBytes((Int16)2026).CopyTo(mediaHeader, 14);
            BitConverter.GetBytes(bitSplit).CopyTo(mediaHeader, 34);
            BitConverter.GetBytes((UInt16)352).CopyTo(mediaHeader, 38);
            BitConverter.GetBytes((UInt16)288).CopyTo(mediaHeader, 40);
            return mediaHeader.Concat(rest).ToArray();
        }

        [Fact]
        public void HeaderReadsBackWhatGetHeaderWrote()
        {
            CS_HEADER written = new CS_HEADER()
            {
                Delimeter = new byte[] { 0x54, 0x53, 0x4D, 0x00 },
                SessID = 0x01020304,
                SeqID = 0xA0B0C0D0,
                Command = REQ_TYPE.MEDIA_CLOSE,
                SubCommand = SUB_REQ_TYPE.DEVICE,
                ResCode = 0xBEEF,
                BodyType = CS_PACKET_TYPE.X_EVENT
            };
            byte[] body = Encoding.UTF8.GetBytes("<A/>");

            CS_HEADER read = new CS_HEADER(Packet(written, body), CS_HEADER.Size + body.Length);

            Assert.Equal(written.Delimeter, read.Delimeter);
            Assert.Equal(written.SessID, read.SessID);
            Assert.Equal(written.SeqID, read.SeqID);
            Assert.Equal(written.Command, read.Command);
            Assert.Equal(written.SubCommand, read.SubCommand);
            Assert.Equal(written.ResCode, read.ResCode);
            Assert.Equal(written.BodyType, read.BodyType);
            Assert.Equal(body.Length, read.BodySize);
            Assert.Equal(body, read.GetBody());
            // A non-media body type such as X_EVENT leaves MediaHeader null.
            Assert.Null(read.MediaHeader);
        }

        [Fact]
        public void MediaBodySkipsTheMediaHeaderAndAnXmlExtension()
        {
            byte[] frame = { 1, 2, 3 };
            CS_HEADER header = new CS_HEADER() { BodyType = CS_PACKET_TYPE.B_MEDIA };

            // BitSplit 0 means no XML extension, so GetBody gives just the three frame bytes after
            // the media header.
            byte[] plain = Packet(header, MediaBody(0, frame));
            CS_HEADER read = new CS_HEADER(plain, plain.Length);
            Assert.Equal(frame, read.GetBody());
            Assert.Equal(7u, read.MediaHeader.MediaID);
            Assert.Equal(MEDIA_TYPE.VIDEO, read.MediaHeader.MediaType);
            Assert.Equal(2026, read.MediaHeader.RecTime.Year);
            Assert.Equal(352, read.MediaHeader.Width);
            Assert.Equal(288, read.MediaHeader.Height);

            byte[] xml = Encoding.UTF8.GetBytes("<VAM/>");
            // The extension is a 4-byte length, the XML itself, and then the frame.
            byte[] extended = BitConverter.GetBytes(xml.Length).Concat(xml).Concat(frame).ToArray();
            // 0x00A5 is 1010 0101: the high nibble 0xA is Bits, bits 2 and 3 (01) give ATCEnable
            // 1, and the low bit gives XmlExtPktLen 1.
            byte[] withXml = Packet(header, MediaBody(0x00A5, extended));
            read = new CS_HEADER(withXml, withXml.Length);
            Assert.Equal(1, read.MediaHeader.XmlExtPktLen);
            Assert.Equal(frame, read.GetBody());
            // GetBody(true) keeps the extension, so it returns every byte after the media header.
            Assert.Equal(extended, read.GetBody(true));

            // the bit fields of BitSplit: Bits, ATCEnable and XmlExtPktLen each keep to their own bits
            CS_MEDIA_HEADER mediaHeader = read.MediaHeader;
            Assert.Equal(new[] { 0x0A, 1 }, new[] { (int)mediaHeader.Bits, (int)mediaHeader.ATCEnable });
            mediaHeader.ATCEnable = 2;
            // Writing ATCEnable 2 turns bits 2 and 3 from 01 into 10, so 0xA5 becomes 0xA9 and the
            // other fields keep their bits.
            Assert.Equal(0x00A9, mediaHeader.BitSplit);

            MEDIA_VIDEO_HEADER videoHeader = new MEDIA_VIDEO_HEADER() { frame_type_frame_rate = 0xF9 };
            videoHeader.frame_type = 2;
            // frame_type sits in the low bits: writing 2 turns 0xF9 (…1001) into 0xFA (…1010) and
            // leaves the upper bits as they were.
            Assert.Equal(0xFA, videoHeader.frame_type_frame_rate);
        }

        [Fact]
        public void PtzControlReadsItsFieldsAndPresets()
        {
            XElement x = XElement.Parse(
                "<PtzControl><DeviceUID>100</DeviceUID><Command>0</Command><Action>0</Action>" +
                "<X1>1</X1><Y1>2</Y1><X2>3</X2><Y2>4</Y2><History>5</History><Speed>6</Speed>" +
                "<LIST_ITEM><Index>1</Index><Name>Door</Name></LIST_ITEM><LIST_ITEM><Index>2</Index><Name>Desk</Name></LIST_ITEM>" +
                "<Pan>0.5</Pan><Tilt>-0.25</Tilt><Zoom>2</Zoom></PtzControl>");

            CS_PtzControl ptz = new CS_PtzControl(x);

            Assert.Equal(100u, ptz.DeviceUID);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, new[] { ptz.X1, ptz.Y1, ptz.X2, ptz.Y2, ptz.History, ptz.Speed });
            Assert.Equal(new[] { 0.5f, -0.25f, 2f }, new[] { ptz.Pan, ptz.Tilt, ptz.Zoom });
            // Each LIST_ITEM element becomes one preset, in document order.
            Assert.Equal(new uint[] { 1, 2 }, ptz.Presets.Select(preset => preset.Index));
            Assert.Equal(new[] { "Door", "Desk" }, ptz.Presets.Select(preset => preset.Name));
        }
    }
}
