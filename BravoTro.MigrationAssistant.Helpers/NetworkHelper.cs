using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using BravoTro.MigrationAssistant.Common.Constants;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// Network facts of this machine and the reachability of the migration service.
    /// </summary>
    public static class NetworkHelper
    {
        /// <summary>
        /// Asks the service's alive page; true on a 200 answer. Otherwise errorString tells why and
        /// responseCode holds the HTTP status (0 when no answer came).
        /// </summary>
        public static bool IsCydatiaServiceReachable(out string errorString, out HttpStatusCode responseCode)
        {
            errorString = string.Empty;
            responseCode = 0;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(ApplicationConstants.WebServiceEndPoints.CydatiaIsAliveUrl);
                request.Timeout = 30000;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    responseCode = response.StatusCode;
                }
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    responseCode = response.StatusCode;
                }
                errorString = ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                errorString = ex.Message;
                return false;
            }

            if (responseCode != HttpStatusCode.OK)
            {
                errorString = string.Format("The service answered {0}", responseCode);
            }
            return responseCode == HttpStatusCode.OK;
        }

        /// <summary>
        /// The default gateways of the interfaces that are up, one line each.
        /// </summary>
        public static string GetDefaultGatewayAsString()
        {
            var lines = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses.Select(g => string.Format("Default gateway of {0}: {1}", n.Name, g.Address)))
                .ToList();
            return lines.Count == 0 ? "No default gateway" : string.Join(Environment.NewLine, lines);
        }
    }
}
