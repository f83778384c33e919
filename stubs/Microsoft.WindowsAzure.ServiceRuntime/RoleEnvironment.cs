// Stand-in of Microsoft.WindowsAzure.ServiceRuntime (not served): the RoleEnvironment members that
// GALLANIX.RALDEZO.Common calls. This machine is not a cloud role instance, so IsAvailable is false and the role
// values are not there to read; the role events are never raised.
using System;

namespace Microsoft.WindowsAzure.ServiceRuntime
{
    public static class RoleEnvironment
    {
        public static bool IsAvailable => false;

        public static RoleInstance CurrentRoleInstance => throw new InvalidOperationException("Not running in a cloud role instance.");

        public static string DeploymentId => throw new InvalidOperationException("Not running in a cloud role instance.");

        public static event EventHandler<RoleEnvironmentChangedEventArgs> Changed;

        public static event EventHandler<RoleEnvironmentChangingEventArgs> Changing;

        public static event EventHandler<RoleEnvironmentStoppingEventArgs> Stopping;
    }

    public class RoleInstance
    {
        public string Id { get; }

        public Role Role { get; }
    }

    public class Role
    {
        public string Name { get; }
    }

    public class RoleEnvironmentChangedEventArgs : EventArgs
    {
    }

    public class RoleEnvironmentChangingEventArgs : EventArgs
    {
    }

    public class RoleEnvironmentStoppingEventArgs : EventArgs
    {
    }
}
