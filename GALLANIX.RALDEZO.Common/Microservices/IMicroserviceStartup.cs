using Ninject;

namespace GALLANIX.RALDEZO.Common.Microservices
{
    /// <summary>
    ///     This class is the starting point of any microservice.  This is the
    ///     runnable file in the project that bootstraps the container.
    /// </summary>
    public interface IMicroserviceStartup
    {
        /// <summary>
        ///     Uses the native Ninject kernel environment to build up all bindings
        ///     available to the current application context.  makes use of a non-specific
        ///     'Conventions base kernel'
        /// </summary>
        /// <returns>A Configured Kernel Instance.</returns>
        /// <seealso cref="IKernel" />
        IKernel CreateKernel();

        /// <summary>
        /// Receives the kernel built by CreateKernel, so a service can add or override bindings
        /// before any instance is resolved from it.
        /// </summary>
        void CustomizeBindings(IKernel kernel);
    }
}
