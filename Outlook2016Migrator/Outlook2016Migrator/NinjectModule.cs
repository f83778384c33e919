/*
 * Registers every class in this assembly, public or not, against its default interfaces, then
 * replaces two of those registrations with single shared instances.
 */
using Ninject.Extensions.Conventions;
using Common;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace Outlook2016Migrator
{
    public class NinjectModule : global::Ninject.Modules.NinjectModule
    {
        public override void Load()
        {
            this.Kernel.Bind(x => x
                .FromThisAssembly()
                .IncludingNonePublicTypes()
                .SelectAllClasses()
                .BindDefaultInterfaces());

            // Rebind drops any earlier bindings for these interfaces, so the whole kernel shares
            // one Communications and one RedemptionHelper.
            this.Kernel.Rebind<ICommunications>()
                .To<Communications>().InSingletonScope();
            this.Kernel.Rebind<IRedemptionHelper>()
                .To<RedemptionHelper>().InSingletonScope();
        }
    }
}
