/*
 * Binds this assembly's classes to their default interfaces, then makes the dispatcher a
 * singleton.
 */
using Ninject.Extensions.Conventions;
using Ninject.Modules;

namespace GALLANIX.RALDEZO.EventManagement
{
    public class NinjectModule : Ninject.Modules.NinjectModule
    {
        public override void Load()
        {
            Kernel.Bind(x => x.FromThisAssembly().IncludingNonePublicTypes().SelectAllClasses().BindDefaultInterfaces());
            // Rebind drops the binding made by the convention above, so one shared dispatcher is
            // resolved.
            Kernel.Rebind<IEventDispatcher>().To<EventDispatcher>().InSingletonScope();
        }
    }
}
