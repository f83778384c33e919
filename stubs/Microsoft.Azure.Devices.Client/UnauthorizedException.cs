// Part of the stand-in of the IoT hub device client whose hub is a folder on this machine (see
// DeviceClient.cs): what the hub throws for a token it rejects.
using System;

namespace Microsoft.Azure.Devices.Client.Exceptions
{
    public class UnauthorizedException : Exception
    {
        public UnauthorizedException(string message)
            : base(message)
        {
        }
    }
}
