/*
 * When loaded, binds the concrete classes in this assembly to their default interfaces, as
 * Ninject's naming convention picks them.
 */
using Ninject.Extensions.Conventions;
using Ninject.Modules;
using NModule = Ninject.Modules.NinjectModule;

namespace CYDATIA.Client.Events
{
    public class NinjectModule : NModule
    {
        public override void Load()
        {
            Kernel.Bind(x =>
            {
                x.FromThisAssembly()
                    .SelectAllClasses()
                    .BindDefaultInterfaces();
            });
        }
    }
}
