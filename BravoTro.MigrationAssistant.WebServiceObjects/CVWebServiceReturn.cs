using BravoTro.MigrationAssistant.Common.Interfaces;
using BravoTro.MigrationAssistant.Common.Constants;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Message is declared as this abstract type, so the serializer can only handle subtypes listed
    /// with KnownType. An unlisted subtype fails at serialization.
    /// </summary>
    [DataContract(Namespace="")]
    //Make sure to add all new Message Types to this list.
    [KnownType(typeof(UserMigrationSettings))]
	[KnownType(typeof(PostCompletion))]
    [KnownType(typeof(CVActions))]
    public abstract class ReturnMessage
    {
    }

    [DataContract(Namespace="")]
    public class CVWebServiceReturn : IWebServiceResponse
    {

        private string sMessageType;
        private DateTime dTimeStamp;
        private CVWebServiceError cvErrorMessage;
        private ReturnMessage cvMessage;
        private Guid gUserToken;
        private Guid gPCToken;
        private string sDeviceToken;
        

        //Make sure to use the constants defined in WebServiceConstants 
        [DataMember]
        public string MessageType
        {
            get{return sMessageType;}
            set{sMessageType=value;}
        }
        
        [DataMember]
        public DateTime TimeStamp
        {
            get{return dTimeStamp;}
            set{dTimeStamp=value;}
        }

        [DataMember]
        public CVWebServiceError ErrorMessage
        {
            get{return cvErrorMessage;}
            set{cvErrorMessage=value;}
        }

        [DataMember]
        public ReturnMessage Message
        {
            get{return cvMessage;}
            set{cvMessage = value;}
        }

        [DataMember]
        public Guid UserToken
        {
            get{return gUserToken;}
            set{gUserToken=value;}
        }

        [DataMember]
        public Guid PCToken
        {
            get{return gPCToken;}
            set{gPCToken=value;}
        }

        [DataMember]
        public string IoTDeviceToken
        {
            get { return sDeviceToken; }
            set { sDeviceToken = value; }
        }

        /// <summary>
        /// Excluded from the wire. It is initialized inline, so it is non-null on construction, but
        /// the serializer skips initializers on deserialized instances, leaving it null there.
        /// </summary>
        [IgnoreDataMember] //do not serialize this
        public Dictionary<string, object> Context{ get; set;} = new Dictionary<string,object>(); 
        
        //Context.  Can be used to fill out any number of Key Value pairs in order to determine what kind of structure to expect and how to handle errors.

        public void SetError(string source, int number, string description, string name)
        {
            // Reuses an existing error object, overwriting its fields but keeping
            // RetryUntilDateTime and Context.
            if (cvErrorMessage == null)
                cvErrorMessage = new CVWebServiceError();
            cvErrorMessage.Source = source;
            cvErrorMessage.ErrorCode = number;
            cvErrorMessage.Description = description;
            cvErrorMessage.Name = name;
            // The message type is switched to Error, which tells the receiver to read ErrorMessage
            // rather than Message.
            sMessageType = WebServiceConstants.MessageType.Error;
        }
    }
}
