/*
 * Lists result codes for connecting, authenticating, object listing and opening or closing media.
 */
namespace DataMan
{
    public enum ResponseCode
    {
        Connect_OK = 0,
        /// <summary>
        /// Later members count up by one from Connect_OK's zero.
        /// </summary>
        Connect_Failed,
        Authenticate_OK,
        Authenticate_Failed,
        Disconnect_OK,
        ObjectList_OK,
        ObjectList_Failed,
        MediaOpen_OK,
        MediaOpen_Failed,
        MediaClose_OK,
        MediaClose_Failed
    }
}
