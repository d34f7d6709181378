/*
 * Codec identifiers held as 32-bit values; NONE, zero, is the one defined.
 */
namespace DataMan
{
    public enum CODEC_TYPE : uint
    {
        NONE = 0,
    }
}
