/*
 * Registers every class in this assembly, including non-public ones, against its default
 * interfaces by convention scanning. If scanning throws, Load catches the exception and does not
 * rethrow. Only for a ReflectionTypeLoadException does it log each loader failure message at
 * Verbose level; any other exception passes silently.
 */
using Ninject.Extensions.Conventions;
using Ninject.Modules;
using BravoTro.MigrationAssistant.Helpers.Logging;
using System;
using System.Diagnostics;
using System.Reflection;

namespace OutlookAssistantSCM
{
    public class NinjectModule : global::Ninject.Modules.NinjectModule
    {
        public override void Load()
        {
            try
            {
                this.Kernel.Bind(x => x.FromThisAssembly()
                                      .IncludingNonePublicTypes()
                                      .SelectAllClasses()
                                      .BindDefaultInterfaces());
            }
            catch (Exception ex)
            {
                string exceptionMessages = string.Empty;

                if (ex is ReflectionTypeLoadException)
                {
                    ReflectionTypeLoadException reflectionTypeLoadException = ex as ReflectionTypeLoadException;
                    // LoaderExceptions holds one entry for each type the runtime could not load
                    // during scanning.
                    foreach (var exception in reflectionTypeLoadException.LoaderExceptions)
                    {
                        ClientAppLogging.Log("OutlookAssistantSCM Load failure " + exception.Message, TraceEventType.Verbose);
                    }
                }
            }
        }
    }
}
