/*
 * Registers the client framework's bindings. Every class in this assembly is first bound by
 * convention to its default interface. Five interfaces are then rebound so that each one resolves
 * to a single shared instance.
 */
using Ninject.Modules;
using Ninject;
using Ninject.Extensions.Conventions;

namespace BravoTro.MigrationAssistant.ClientFramework
{
	public class NinjectModule : Ninject.Modules.NinjectModule
	{
		public override void Load()
		{
			Kernel.Bind(x =>
			{
				x.FromThisAssembly()
					.SelectAllClasses()
					.BindDefaultInterfaces();
			});

			// Rebind replaces the convention binding made above, so it must come after the scan.
			Kernel.Rebind<IClientOperations>().To<ClientOperations>().InSingletonScope();
			Kernel.Rebind<ISharedOperations>().To<SharedOperations>().InSingletonScope();
			Kernel.Rebind<IActionQueue>().To<ActionQueue>().InSingletonScope();
			Kernel.Rebind<IServiceOperations>().To<ServiceOperations>().InSingletonScope();
			Kernel.Rebind<IDesktopStateTracker>().To<DesktopStateTracker>().InSingletonScope();
		}
	}
}
