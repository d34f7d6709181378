/*
 * Kinds of event reported to listeners, numbered from zero in declared order.
 */
namespace DataMan
{
    public enum EventCode
    {
        ObjectEvent = 0,
        VideoLossAlarm,
        MotionAlarm,
        SensorAlarm,
        TransactionEvent
    }
}
