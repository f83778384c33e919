/*
 * Binds every class in this assembly, non-public ones included, to its default interface, so the
 * internal publisher and logger can be resolved through IWindowsEventLogPublisher and
 * IWindowsEventLogger.
 */
using Ninject.Extensions.Conventions;
using Ninject.Modules;

namespace CYDATIA.Client.WindowsEventPublisher
{
    public class NinjectModule : Ninject.Modules.NinjectModule
    {
        public override void Load()
        {
            Kernel.Bind(x =>
            {
                x.FromThisAssembly()
                .IncludingNonePublicTypes()
                .SelectAllClasses()
                .BindDefaultInterfaces();
            });
        }
    }
}
