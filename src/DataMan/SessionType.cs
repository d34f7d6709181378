/*
 * Login session kinds: a control session, and a media session bound to it.
 */
namespace DataMan
{
    public enum SESSION_TYPE : ushort
    {
        CONTROL = 0x1,
        MEDIA = 0x2,
    }
}
