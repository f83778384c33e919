/*
 * Wraps a MigrationUpdate with a user and PC token pair; the chained constructors set the tokens
 * first and then attach an update, either passed in or built from title, mark and report.
 */
using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace = "")]
    public class MigrationUpdateRequest : RequestMessage
    {
        [DataMember]
        public Guid UserToken;
        [DataMember]
        public Guid PCToken;
        [DataMember]
        public MigrationUpdate MigrationUpdate;
        
        public MigrationUpdateRequest(Guid gUserToken, Guid gPCToken) : base()
        {
            UserToken = gUserToken;
            PCToken = gPCToken;
        }

        public MigrationUpdateRequest(Guid gUserToken, Guid gPCToken, MigrationUpdate update) : this(gUserToken, gPCToken)
        {
            this.MigrationUpdate = update;
        }

        /// <summary>
        /// Uses the MigrationUpdate constructor without detailed results, so requests made this way
        /// never carry them.
        /// </summary>
        public MigrationUpdateRequest(Guid gUserToken, Guid gPCToken, string title, migrationUpdateMarkEnum mark, GALLANIX.Common.Types.MigrationReport report) 
            : this(gUserToken, gPCToken, new MigrationUpdate(title, mark, report))
        {
         }
    }
}
