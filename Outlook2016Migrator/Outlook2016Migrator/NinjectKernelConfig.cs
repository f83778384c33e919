/*
 * Builds the dependency-injection kernel for the migrator by loading this assembly's module
 * together with the shared event, event-handler, publisher, helper and client-framework modules.
 */
using Ninject;
using Ninject.Modules;

namespace Outlook2016Migrator
{
    using Ninject = global::Ninject;
    using GALLANIX.RALDEZO.EventManagement;
    public class NinjectKernelConfig
    {
        public static IKernel GenerateKernel()
        {
            //Creates a default kernel and loads all of our common kernel modules
            var kernel = new StandardKernel();
            // The unqualified NinjectModule resolves to Outlook2016Migrator.NinjectModule, since
            // types in the enclosing namespace take precedence over imported ones.
            kernel.Load(new INinjectModule[] {new NinjectModule() ,
                new global::CYDATIA.Client.Events.NinjectModule(),
                new CYDATIA.Client.EventHandlers.NinjectModule(),
                new CYDATIA.Client.WindowsEventPublisher.NinjectModule(),
                new GALLANIX.RALDEZO.EventManagement.NinjectModule(),
                new BravoTro.MigrationAssistant.Helpers.NinjectModule(),
                new BravoTro.MigrationAssistant.ClientFramework.NinjectModule()});
            return kernel;
        }
    }
}
