/*
 * Registers client actions, client polling, App and MainWindow as singletons, so each of these
 * resolves to one shared instance per kernel.
 */
using Ninject.Modules;

namespace BravoTro.MigrationAssistant.SelleNo
{
    public class NinjectModule : Ninject.Modules.NinjectModule
    {
        public override void Load()
        {
            Kernel.Bind<global::SelleNo.IClientActions>().To<global::SelleNo.ClientActions>().InSingletonScope();
            Kernel.Bind<BravoTro.MigrationAssistant.ClientFramework.IClientPolling>().To<BravoTro.MigrationAssistant.ClientFramework.ClientPolling>().InSingletonScope();
            // The concrete App and MainWindow types are bound to themselves so they can still get
            // singleton scope.
            Kernel.Bind<global::SelleNo.App>().To<global::SelleNo.App>().InSingletonScope();
            Kernel.Bind<global::SelleNo.MainWindow>().To<global::SelleNo.MainWindow>().InSingletonScope();
        }
    }
}
