using Ninject.Extensions.Conventions;
using BravoTro.MigrationAssistant.Helpers.Automation;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class NinjectModule : Ninject.Modules.NinjectModule
    {
        public override void Load()
        {
            // Every class in this assembly, including non-public ones, is bound to its default
            // interfaces.
            Kernel.Bind(x => x.FromThisAssembly().IncludingNonePublicTypes().SelectAllClasses().BindDefaultInterfaces());
            // Rebind replaces the convention binding: one automation helper per kernel keeps the
            // screen elements it last catalogued.
            Kernel.Rebind<IAutomationHelper>().To<AutomationHelper>().InSingletonScope();
        }
    }
}
