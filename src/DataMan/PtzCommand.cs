/*
 * PTZ command codes held as 32-bit values; NONE, zero, is the one defined.
 */
namespace DataMan
{
    public enum PTZ_COMMAND : uint
    {
        NONE = 0,
    }
}
