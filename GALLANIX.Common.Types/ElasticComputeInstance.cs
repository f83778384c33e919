/*
 * Serializable data holder for one cloud compute deployment: its subscription, service and
 * deployment identifiers and labels, and its launch and termination progress. It has no behaviour.
 * The nullable DateTime properties let any stage stay unrecorded, and the two Booleans default to
 * false.
 */
using System;

namespace GALLANIX.Common.Types
{
    [Serializable]
    public class ElasticComputeInstance
    {
        public Int32 ElasticComputeInstanceId { get; set; }

        public String SubscriptionName { get; set; }

        public Guid SubscriptionId { get; set; }

        public String ServiceName { get; set; }

        public String ServiceLabel { get; set; }

        public String ServiceLocation { get; set; }

        public String DeploymentName { get; set; }

        public String DeploymentLabel { get; set; }

        public DateTime? LaunchStarted { get; set; }

        public DateTime? LaunchCompleted { get; set; }

        public String DeploymentId { get; set; }

        public Boolean ReadyForTermination { get; set; }

        public DateTime? TerminationRequested { get; set; }

        public String TerminationRequestedBy { get; set; }

        public Boolean Terminated { get; set; }

        public DateTime? TerminationCompleted { get; set; }
    }
}
