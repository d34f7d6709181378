/*
 * Names stream kinds as separate bit values in a ushort.
 */
namespace DataMan
{
    public enum STREAM_TYPE : ushort
    {
        NONE = 0,
        CONTROL = 0x1,
        LIVE = 0x2,
        PLAYBACK = 0x4,
        PLAYBACK_FILE = 0x8,
        BACKUP = 0x10,
        SVM_CONTROL = 0x100,
        SVMS_CONTROL = 0x200,
        /// <summary>
        /// Alias for LIVE, sharing the value 0x2, so the two compare equal.
        /// </summary>
        LIVE_TCP = LIVE,
        LIVE_MULTICAST = 0x20,
        LIVE_MULTICAST2 = 0x40,
    }
}
