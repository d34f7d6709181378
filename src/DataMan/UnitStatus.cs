/*
 * Unit status held in a short, mostly as single-bit values.
 */
namespace DataMan
{
    public enum UNIT_STATUS : short
    {
        REGISTER = -1,
        NONE = 0,
        /// <summary>
        /// Same zero as NONE, so both names mean that no bits are set.
        /// </summary>
        DISCONNECT = 0,
        /// <summary>
        /// Bit 0; REGISTER's -1 has every bit set, this one included.
        /// </summary>
        CONNECT = 1,
        DISABLE = 1 << 1,
        CAMERA_OFF = 1 << 2,
        DEACTIVATED = 1 << 3,
        RECORD = 1 << 4,
        COVERT = 1 << 5,
        COVERT2 = 1 << 6,
        COVERT_PLAYBACK = 1 << 7,
        VIDEOLOSS = 1 << 8,
    }
}
