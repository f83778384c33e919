using System.Security.Cryptography;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    public enum InterventionLevelEnum
    {
        /// <summary>
        /// Values are explicit, so they must stay stable wherever the numbers are stored or sent.
        /// </summary>
        none = 0,
        recommended = 1,
        required = 2,
        Action = 3,
        CloudValetOnly = 4,
        Code1 = 5,
        ConfigRequired = 6,
        Critical = 7,
        CsReviewNoActionNeeded = 8,
        Default = 9,
        Error = 10,
        Full = 11,
        General = 12,
        High = 13,
        LogError = 14,
        Low = 15,
        Major = 16,
        NoAction = 17,
        NoIntervention = 18,
        Normal = 19,
        NotApplicable = 20,
        RequiredForUser = 21,
        SomethingWrongInData = 22,
        Stop = 23,
        TechInterventionRequired = 24
    }
}
