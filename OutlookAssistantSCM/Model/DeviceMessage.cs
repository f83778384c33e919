namespace BravoTro.Common.IoT.Model
{
    /// <summary>
    /// A message queued for the IoT hub. Sent as JSON in the body of a device-to-cloud message,
    /// with MessageType (one of Constants.MessageTypes) also set as its "messageType" property.
    /// </summary>
    public class DeviceMessage
    {
        public string MessageType { get; set; }
        public string Data { get; set; }
    }
}
