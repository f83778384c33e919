using GALLANIX.RALDEZO.EventManagement;
using Ninject;
using Ninject.Extensions.Conventions;

namespace BravoTro.MigrationAssistant.CVService
{
    public class NinjectKernelConfig
    {
        /// <summary>
        /// Each call builds a new kernel with every module loaded, so no singletons are shared
        /// between kernels; missing bindings surface when BravoTroService is resolved.
        /// </summary>
        public static IKernel GenerateKernel()
        {
            var kernel = new StandardKernel();
            kernel.Load(new NinjectModule());
            kernel.Load(new CYDATIA.Client.Events.NinjectModule());
            kernel.Load(new CYDATIA.Client.EventHandlers.NinjectModule());
            kernel.Load(new CYDATIA.Client.WindowsEventPublisher.NinjectModule());
            kernel.Load(new GALLANIX.RALDEZO.EventManagement.NinjectModule());
            kernel.Load(new Helpers.NinjectModule());
            kernel.Load(new ClientFramework.NinjectModule());

            return kernel;
        }
    }
}
