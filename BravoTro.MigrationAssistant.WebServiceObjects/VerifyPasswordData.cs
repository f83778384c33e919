/*
 * Wraps a UserMigrationSettings object as the data for a verify password action.
 */
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// VerifyPassword action data
    /// </summary>
    [DataContract(Namespace = "")]
    public class VerifyPasswordData : ActionData
    {
        /// <summary>
        /// Stores the reference as given; a null value is not rejected.
        /// </summary>
        public VerifyPasswordData(UserMigrationSettings userMigrationSettings)
        {
            UserMigrationSettings = userMigrationSettings;
        }

        [DataMember]
        public UserMigrationSettings UserMigrationSettings;
    }
}
