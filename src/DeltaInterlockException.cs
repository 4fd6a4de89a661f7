/*
 * Non-fatal exception with the message "Interlock lost.", thrown by CheckInvTrip when a trip comes
 * with an interlock.
 */
namespace MixHardware
{
    namespace Delta
    {
        public class DeltaInterlockException : NonFatalException
        {
            public override string Message
            {
                get
                {
                    return "Interlock lost.";
                }
            }
            public DeltaInterlockException() : base() { }
        }
    }
}
