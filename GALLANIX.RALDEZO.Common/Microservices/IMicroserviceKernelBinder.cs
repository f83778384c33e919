using Ninject;

namespace GALLANIX.RALDEZO.Common.Microservices
{
    /// <summary>
    ///     Allows us to create mappings to swap out the transport logic (html vs. actual elmer verbs) perf samples etc
    /// </summary>
    public interface IMicroserviceKernelBinder
    {
        /// <param name="kernel"></param>
        void DoBindings(IKernel kernel);
    }
}
