/*
 * Job that checks a host answers by sending one ICMP echo request, failing the job with an
 * exception when the reply is not a success. The host string also serves as the job's Id.
 */
using GALLANIX.RALDEZO.Common.ServiceRunner;

namespace GALLANIX.RALDEZO.Common.Net
{
    public class PingJob : Job
    {
        public string HostNameOrAddress { get; set; }

        public override string Id
        {
            get { return HostNameOrAddress; }
        }

        public PingJob(string hostNameOrAddress)
        {
            HostNameOrAddress = hostNameOrAddress;
        }

        public override void Run()
        {
            // Sent with Ping's default timeout; Send can also throw by itself, for example when
            // the name cannot be resolved.
            var result = new System.Net.NetworkInformation.Ping().Send(HostNameOrAddress);
            if (result.Status != System.Net.NetworkInformation.IPStatus.Success)
            {
                throw new System.Exception("Host not found");
            }
        }
    }
}
