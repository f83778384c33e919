/*
 * Builds the dependency-injection kernel by loading this assembly's module followed by the event,
 * helper and client-framework modules, and returns it for the caller to resolve types from.
 */
namespace MAPIHelper
{
	using Ninject;

	public class NinjectKernelConfig
	{
		public static IKernel GenerateKernel()
		{
			var kernel = new StandardKernel();
			kernel.Load(new Ninject.Modules.INinjectModule[]
			{
				new NinjectModule(),
				new CYDATIA.Client.Events.NinjectModule(),
				new CYDATIA.Client.EventHandlers.NinjectModule(),
				new CYDATIA.Client.WindowsEventPublisher.NinjectModule(),
				new GALLANIX.RALDEZO.EventManagement.NinjectModule(),
				new BravoTro.MigrationAssistant.Helpers.NinjectModule(),
				new BravoTro.MigrationAssistant.ClientFramework.NinjectModule(),
			});
			return kernel;
		}
	}
}
