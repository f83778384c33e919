/*
 * Builds the dependency-injection kernel by combining the local SelleNo module with the modules of
 * the event, handler, publisher, event-management, helper and client-framework assemblies.
 */
using Ninject;

namespace BravoTro.MigrationAssistant.SelleNo
{
    public class NinjectKernelConfig
    {
        public static IKernel GenerateKernel()
        {
            // Each call creates a new kernel, so singleton bindings are shared only among objects
            // resolved from the same returned kernel.
            IKernel kernel = new StandardKernel(
                new NinjectModule(),
                new CYDATIA.Client.Events.NinjectModule(),
                new CYDATIA.Client.EventHandlers.NinjectModule(),
                new CYDATIA.Client.WindowsEventPublisher.NinjectModule(),
                new GALLANIX.RALDEZO.EventManagement.NinjectModule(),
                new BravoTro.MigrationAssistant.Helpers.NinjectModule(),
                new BravoTro.MigrationAssistant.ClientFramework.NinjectModule()
                );
            return kernel;
        }
    }
}
