using Ninject.Extensions.Conventions;
using Ninject.Modules;

namespace BravoTro.MigrationAssistant.CVService
{
    /// <summary>
    /// The default Ninject module for the application.
    /// </summary>
    public class NinjectModule : Ninject.Modules.NinjectModule
    {
        /// <summary>
        /// Loads the default module bindings.
        /// </summary>
        public override void Load()
        {
            // Convention scan binds each class to its default interfaces, so a new class is
            // injectable without touching this module.
            Kernel.Bind(x =>
            {
                // Non-public classes are included, so internal implementations also get bound.
                x.FromThisAssembly()
                    .IncludingNonePublicTypes()
                    .SelectAllClasses()
                    .BindDefaultInterfaces();
            });
        }
    }
}
