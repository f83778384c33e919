using System;
using System.Text;

namespace BravoTro.MigrationAssistant.Helpers.Storage
{
    /// <summary>
    /// The form in which the programs hand objects to each other as pipe message data: the object's
    /// DataContract XML, base64-encoded.
    /// </summary>
    public static class Base64Serialization
    {
        public static string SerializeToBase64(this object data)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(WCFRESTHelper.Serialize(data)));
        }

        public static T DeserializeFromBase64<T>(this string data)
        {
            return (T)WCFRESTHelper.Deserialize(Encoding.UTF8.GetString(Convert.FromBase64String(data)), typeof(T));
        }
    }
}
