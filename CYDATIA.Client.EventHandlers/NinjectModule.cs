using GALLANIX.RALDEZO.EventManagement;
using Ninject.Extensions.Conventions;
using Ninject.Modules;
using CYDATIA.Client.WindowsEventPublisher;

namespace CYDATIA.Client.EventHandlers
{
    public class NinjectModule : Ninject.Modules.NinjectModule
    {
        public override void Load()
        {
            // Auto-bind all interface names to implementation names from this assembly, so that
            // no types need to be referenced directly, which would break encapsulation
            Kernel.Bind(conventions =>
            {
                conventions.FromThisAssembly()
                    .IncludingNonePublicTypes()
                    .SelectAllClasses()
                    .BindDefaultInterfaces();
            });
        }
    }
}
