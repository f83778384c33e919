using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace BravoTro.MigrationAssistant.WebServiceObjects.Helpers
{
    public class RequestHelper
    {
        /// <summary>
        /// Returns "?" whenever the address cannot be read, for example when there is no current
        /// operation context or no remote endpoint property.
        /// </summary>
        public static string GetClientIP()
        {
            try
            {
                object address = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name];

                return ((RemoteEndpointMessageProperty)address).Address;
            }
            catch(Exception)
            {
                return "?";
            }
        }
    }
}
