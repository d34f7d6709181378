/*
 * 16-bit frame type codes; NONE, zero, is the one defined value.
 */
namespace DataMan
{
    public enum FRAME_TYPE : ushort
    {
        NONE = 0,
    }
}
