/*
 * Carries one ping's arguments to observers as a single value, passed through the argument guard
 * before being stored.
 */
using GALLANIX.RALDEZO.Common.Threading;

namespace GALLANIX.RALDEZO.Common.Observable
{
    public class Heartbeat
    {
        public readonly PingArgs PingArgs;

        public Heartbeat(PingArgs args)
        {
            Guard.ArgumentNotNull(args, "args");
            PingArgs = args;
        }
    }
}
