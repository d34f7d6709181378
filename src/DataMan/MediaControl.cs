/*
 * Controls for an open media: PLAY is 1 and PAUSE is 2.
 */
namespace DataMan
{
    public enum MEDIA_CONTROL
    {
        PLAY = 0x01,
        PAUSE = 0x02,
    }
}
