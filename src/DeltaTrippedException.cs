/*
 * Non-fatal exception with the message "Inverter tripped.", thrown by CheckInvTrip on a trip
 * without an interlock.
 */
namespace MixHardware
{
    namespace Delta
    {
        class DeltaTrippedException : NonFatalException
        {
            public override string Message
            {
                get
                {
                    return "Inverter tripped.";
                }
            }
            public DeltaTrippedException() : base() { }
        }
    }
}
