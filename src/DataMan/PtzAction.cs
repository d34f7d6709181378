/*
 * PTZ action codes held as 32-bit values; NONE, zero, is the one defined.
 */
namespace DataMan
{
    public enum PTZ_ACTION : uint
    {
        NONE = 0,
    }
}
