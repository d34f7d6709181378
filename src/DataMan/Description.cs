/*
 * Reasons reported with a response, such as why a connection failed or ended.
 */
namespace DataMan
{
    public enum Description
    {
        Default = 0,
        Exception,
        ConnectionNotEstablished,
        SocketFull,
        GracefulShutdown,
        InvalidPacket
    }
}
