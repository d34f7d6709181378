/*
 * PTZ capability codes held as 32-bit values; NONE, zero, is the one defined.
 */
namespace DataMan
{
    public enum CS_PTZ_CAP : uint
    {
        NONE = 0,
    }
}
