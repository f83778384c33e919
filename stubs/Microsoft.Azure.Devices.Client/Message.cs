// Part of the stand-in of the IoT hub device client whose hub is a folder on this machine (see
// DeviceClient.cs): a message, and a direct method's request and response.
using System;
using System.Collections.Generic;

namespace Microsoft.Azure.Devices.Client
{
    public class Message : IDisposable
    {
        private readonly byte[] _body;

        public Message(byte[] byteArray)
        {
            _body = byteArray;
        }

        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        /// <summary>
        /// The inbox file a received message came from.
        /// </summary>
        internal string LockToken { get; set; }

        public byte[] GetBytes()
        {
            return _body;
        }

        public void Dispose()
        {
        }
    }

    public class MethodRequest
    {
        internal MethodRequest(string dataAsJson)
        {
            DataAsJson = dataAsJson;
        }

        public string DataAsJson { get; }
    }

    public class MethodResponse
    {
        public MethodResponse(byte[] result, int status)
        {
            Result = result;
            Status = status;
        }

        public byte[] Result { get; }

        public int Status { get; }
    }
}
