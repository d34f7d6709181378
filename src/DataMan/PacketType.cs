/*
 * Packet body kinds; XML replies go as X_REQUEST, events as X_EVENT, frames as B_MEDIA.
 */
namespace DataMan
{
    public enum CS_PACKET_TYPE : ushort
    {
        B_REQUEST = 0x01,
        X_REQUEST = 0x02,
        B_EVENT = 0x03,
        X_EVENT = 0x04,
        B_MEDIA = 0x05,
    }
}
