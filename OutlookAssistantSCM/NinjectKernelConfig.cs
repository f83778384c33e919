using Ninject;

namespace OutlookAssistantSCM
{
    /// <summary>
    /// Ninject Kernel Configuration Class
    /// </summary>
    public class NinjectKernelConfig
    {

        /// <summary>
        /// Generates ninject dependency injection kernel for loading modules.
        /// </summary>
        /// <returns>An <see cref="IKernel"/> that's loaded with available modules.</returns>
        public static IKernel GenerateKernel()
        {
            // All modules load into one kernel, so two modules binding the same interface produce
            // multiple bindings for it.
            var kernel = new StandardKernel();
            kernel.Load(
                new NinjectModule(),
                new CYDATIA.Client.Events.NinjectModule(),
                new CYDATIA.Client.EventHandlers.NinjectModule(),
                new CYDATIA.Client.WindowsEventPublisher.NinjectModule(),
                new GALLANIX.RALDEZO.EventManagement.NinjectModule(),
                new BravoTro.MigrationAssistant.Helpers.NinjectModule());
            return kernel;

        }

    }
}
