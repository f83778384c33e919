/*
 * Records how a distribution group was created. With DataContract serialization each member is
 * written as its EnumMember string, so renaming a member leaves that form unchanged while editing
 * a Value string changes it. Unknown stays 0, so an unset field maps to it.
 */
using System;
using System.Runtime.Serialization;

namespace GALLANIX.Common.Types
{
    [Serializable]
    [DataContract]
    public enum DistributionGroupCreationSource {
        [EnumMember(Value = "Unknown")]
        Unknown = 0,
        [EnumMember(Value = "DiscoveryService")]
        DiscoveryService = 772370000,
        [EnumMember(Value = "AddedManuallyByUserDuringOrder")]
        AddedManuallyByUserDuringOrder = 772370001,
        /// <summary>
        /// Value 772370005 sits out of numeric order; sorted by value it falls after
        /// AddedManuallybyBravoTro at 772370004.
        /// </summary>
        [EnumMember(Value = "AddedManuallyByUserInPartnerPortal")]
        AddedManuallyByUserInPartnerPortal = 772370005,
        [EnumMember(Value = "CYDATIANutcracker")]
        CYDATIANutcracker = 772370002,
        [EnumMember(Value = "Voltron")]
        Voltron = 772370003,
        [EnumMember(Value = "AddedManuallybyBravoTro")]
        AddedManuallybyBravoTro = 772370004,
        [EnumMember(Value = "CRMGatherBusinessRules")]
        CRMGatherBusinessRules = 772370006,
        [EnumMember(Value = "SKEA")]
        SKEA = 772370007,
        [EnumMember(Value = "PartnerIntegration")]
        PartnerIntegration = 772370008
    }
}
