/*
 * Sends an object as XML to an HTTP endpoint by POST and turns the XML reply back into an object.
 * ReturnPostMethodObject chains three steps: DataContractSerializer writes the request,
 * CallPostMethod posts it as UTF-8 text/xml and returns the trimmed body, and Deserialize reads
 * that body as the requested type.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using System.Net;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class WCFRESTHelper
    {
        public static object ReturnPostMethodObject(Object RequestObject, string RequestURL, Type ReturnType)
        {
            string RequestXML = Serialize(RequestObject);
            string ReturnXML = CallPostMethod(RequestXML, RequestURL);
            return Deserialize(ReturnXML, ReturnType);
        }

        public static string CallPostMethod(string RequestXML, string RequestURL)
        {
            WebRequest request = WebRequest.Create(RequestURL);
            request.ContentType = "text/xml";
            request.Method = "POST";
            // ContentLength is taken from the encoded byte count, which differs from the string
            // length once non-ASCII characters appear, and it must be set before the request
            // stream is opened.
            byte[] bytes = Encoding.UTF8.GetBytes(RequestXML);
            request.ContentLength = bytes.Length;
            using (var requestStream = request.GetRequestStream())
            {
                requestStream.Write(bytes, 0, bytes.Length);
                // The body must be complete before GetResponse sends the request; a non-success
                // HTTP status makes GetResponse throw a WebException, which reaches the caller.
                requestStream.Close();
                using (WebResponse response = request.GetResponse())
                {
                    if (response == null)
                    {
                        return null;
                    }
                    using (var responseStream = new StreamReader(response.GetResponseStream()))
                    {
                        return responseStream.ReadToEnd().Trim();
                    }
                }
            }
        }

        public static string Serialize(object obj)
        {
            using (var memoryStream = new MemoryStream())
            using (var reader = new StreamReader(memoryStream))
            {
                // The serializer follows the runtime type, so a null obj throws before anything is
                // written.
                var serializer = new DataContractSerializer(obj.GetType());
                serializer.WriteObject(memoryStream, obj);
                // Rewinds so the reader starts at the beginning of what was just written.
                memoryStream.Position = 0;
                return reader.ReadToEnd();
            }
        }

        public static object Deserialize(string xml, Type toType)
        {
            using (Stream stream = new MemoryStream())
            {
                byte[] data = System.Text.Encoding.UTF8.GetBytes(xml);
                stream.Write(data, 0, data.Length);
                stream.Position = 0;
                // The root element must match toType's data contract, or ReadObject throws a
                // SerializationException.
                DataContractSerializer deserializer = new DataContractSerializer(toType);
                return deserializer.ReadObject(stream);
            }
        }
    }
}
