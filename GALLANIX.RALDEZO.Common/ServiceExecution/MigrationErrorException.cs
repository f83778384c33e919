using System;
using GALLANIX.RALDEZO.Common.ServiceExecution;

namespace GALLANIX.Common.Types.Exceptions
{
    /// <summary>
    /// A service call that failed for good: its error profile gave up after FailCount attempts.
    /// </summary>
    public class MigrationErrorException : Exception
    {
        public MigrationErrorException(string message, Exception innerException, IServiceErrorProfile errorProfile, object sender, object resource, int failCount)
            : base(message, innerException)
        {
            ErrorProfile = errorProfile;
            Sender = sender;
            Resource = resource;
            FailCount = failCount;
        }

        public IServiceErrorProfile ErrorProfile { get; }

        public object Sender { get; }

        public object Resource { get; }

        public int FailCount { get; }
    }
}
