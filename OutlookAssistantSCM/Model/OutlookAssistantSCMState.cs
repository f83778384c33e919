/*
 * Serialized state: a registration flag, a UTC registration time and a device token.
 */
using System;

namespace OutlookAssistantSCM.Model
{
    public class OutlookAssistantSCMState
    {
        public bool IsRegistered { get; set; }
        public DateTime RegisterDateUtc { get; set; }
        public string DeviceToken { get; set; }
    }
}
