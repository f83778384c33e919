using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;


namespace GALLANIX.RALDEZO.Common.Logging
{
    /// <summary>
    /// Dynamically finds and executes a method to create a custom ITraceWriter/TraceListener
    /// </summary>
    public class InjectionTraceListener : BaseTraceListener
    {
        private readonly ITraceWriter _writer;
        private const string EventLogSource = "Contoso";

        protected override ITraceWriter Writer
        {
            get { return _writer; }
        }

        public InjectionTraceListener(String assemblyTypeMethod)
            : base(assemblyTypeMethod)
        {
            try
            {
                var split = assemblyTypeMethod.Split(',');
                // Exactly three comma-separated parts are required, so an assembly name that
                // itself contains commas, such as one with Version or Culture, is rejected.
                if (split.Length != 3)
                {
                    throw new Exception("InjectionTraceListener takes argument in the form: '[AssemblyName],[TypeName],[MethodName]'");
                }

                var assemblyName = split[0].Trim();
                var typeName = split[1].Trim();
                var methodName = split[2].Trim();

                Assembly.Load(assemblyName);
                // After loading, the assembly is found by simple name among those loaded. Single
                // throws if no loaded assembly or more than one shares that name.
                var assembly = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.FullName.Split(',')[0].Equals(assemblyName)).Single();
                // The method must be public, static and parameterless, and it must return an
                // ITraceWriter.
                var method = assembly.GetType(typeName).GetMethod(methodName);
                _writer = (ITraceWriter)method.Invoke(null, null);
            }
            catch (Exception ex)
            {
                //if anything goes wrong in the setup of the custom writer we should still log something
                //but we don't want it to fail the app, so catch as ex and let the base create it's ConsoleTraceWriter.
                try
                {
                    // On any failure above, _writer stays null and the reason goes only to the
                    // Application event log. Creating the source needs administrative rights, and
                    // failures here are swallowed.
                    if (!EventLog.SourceExists(EventLogSource))
                    {
                        System.Diagnostics.EventLog.CreateEventSource(EventLogSource, "Application");
                    }
                    System.Diagnostics.EventLog.WriteEntry(EventLogSource, ex.Message, EventLogEntryType.Warning, 12);
                }
                catch
                {
                    //we swallow any and all exceptions here, since this is some last ditch effort code and we don't want it throwing additional errors
                    //this can occur when someone isn't an administrator and doesn't have the privileges to create the source for the event log.
                }

            }
        }
    }
}
