using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.VisualBasic;
using System.Net;


namespace BravoTro.MigrationAssistant.Helpers
{
    public class PostJsonHelper
    {        
        /// <summary>
        /// Returns the trimmed response body; on an HTTP error it returns the error body with all
        /// spaces and line breaks removed, so error text loses its word spacing.
        /// </summary>
        public static string CallPostMethod(string RequestJson, string RequestURL)
        {
            //The operation consiste to call an URL passing it a body.
            //Creating web request object 
            System.Net.WebRequest request = System.Net.WebRequest.Create(RequestURL);


            //setting request properties 
            request.ContentType = "application/json";
            request.Method = "POST";

            //converting json to array of byte 
            byte[] ByteArray = Encoding.UTF8.GetBytes(RequestJson);
            // ContentLength is the UTF-8 byte count, not the character count, so non-ASCII JSON is
            // sized correctly.
            request.ContentLength = ByteArray.Length;

            //getting stream object 
            using (System.IO.Stream requestStream = request.GetRequestStream())
            {
                //Writes a sequence of bytes to the current stream 
                //and advances the current position within this stream 
                //by the number of bytes written
                requestStream.Write(ByteArray, 0, ByteArray.Length);
                requestStream.Close();

                // Only a WebException is caught; other failures, and errors before the request
                // body is sent, reach the caller.
                try
                {
                    //response object obtained from from requeest object 
                    using (System.Net.WebResponse response = request.GetResponse())
                    {
                        //initializing the response object 
                        if (response == null)
                            return null;

                        using (System.IO.StreamReader rdr = new System.IO.StreamReader(response.GetResponseStream()))
                        {
                            return rdr.ReadToEnd().Trim();
                        } 
                    }
                }
                catch(System.Net.WebException wex) 
                {
                    // wex.Response is null for failures without an HTTP reply, such as DNS or
                    // connect errors.
                    if (wex.Response == null)
                        throw;
                    using (System.Net.WebResponse response = wex.Response)
                    {
                        System.Net.HttpWebResponse httpResponse = (System.Net.HttpWebResponse) response;
                        using (System.IO.Stream data = response.GetResponseStream())
                            using (System.IO.StreamReader rdr = new System.IO.StreamReader(data))
                            {
                                return rdr.ReadToEnd().Replace("\r", "").Replace("\n", "").Replace(" ", "");
                            } 
                    }
                }
            }
        }
    }
}
