/*
 * 16-bit media kind written into media headers; VIDEO is 1.
 */
namespace DataMan
{
    public enum MEDIA_TYPE : ushort
    {
        VIDEO = 0x01,
    }
}
