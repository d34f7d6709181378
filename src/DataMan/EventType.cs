/*
 * 16-bit device connect and disconnect codes, sent in a packet header's command field.
 */
namespace DataMan
{
    public enum EVENT_TYPE : ushort
    {
        DEVICE_CONNECT = 0x01,
        DEVICE_DISCONNECT = 0x02,
    }
}
