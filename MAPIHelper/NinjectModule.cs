/*
 * Binds every class in this assembly, including non-public ones, to its default interfaces, then
 * rebinds IMAPIHelperActions as a singleton so all consumers share one engine and pipe.
 */
namespace MAPIHelper
{
	using Ninject;
	using Ninject.Extensions.Conventions;

	public class NinjectModule : Ninject.Modules.NinjectModule
	{
		public override void Load()
		{
			Kernel.Bind(c => { c.FromThisAssembly().IncludingNonePublicTypes().SelectAllClasses().BindDefaultInterfaces(); });

			Kernel.Rebind<IMAPIHelperActions>().To<MAPIHelperActions>().InSingletonScope();
		}
	}
}
