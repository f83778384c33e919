// Part of the stand-in of the IoT hub device client whose hub is a folder on this machine (see
// DeviceClient.cs): a set of device twin properties, kept as JSON.
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Devices.Shared
{
    public class TwinCollection
    {
        internal JObject Properties { get; } = new JObject();

        public object this[string propertyName]
        {
            set
            {
                Properties[propertyName] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            }
        }
    }
}
