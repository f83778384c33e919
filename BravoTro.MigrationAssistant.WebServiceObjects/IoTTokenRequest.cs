/*
 * Requests a token for a user and PC token pair, with a lifetime in days that defaults to 100.
 */
using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace="")]
    public class IoTTokenRequest : RequestMessage
    {
        [DataMember]
        public Guid UserToken;
        [DataMember]
        public Guid PCToken;
        [DataMember]
        public int TimeToLiveInDays = 100;

        public IoTTokenRequest()
        {

        }

        public IoTTokenRequest(Guid gUserToken, Guid gPCToken, int timeToLiveInDays = 100) : base()
        {
            UserToken = gUserToken;
            PCToken = gPCToken;
            TimeToLiveInDays = timeToLiveInDays;
        }
    }
}
