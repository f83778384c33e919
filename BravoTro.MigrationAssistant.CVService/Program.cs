/*
 * Starts the service process: builds a fresh dependency kernel, wires logging to the kernel's
 * event dispatcher, resolves BravoTroService, and runs it either in a console session or under the
 * Windows service control manager. Logging is set up before the service is resolved, and any
 * startup exception is logged and then rethrown.
 */
using System;
using System.Diagnostics;
using Ninject;
using System.ServiceProcess;
using GALLANIX.RALDEZO.Common;
using GALLANIX.RALDEZO.EventManagement;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;

[assembly: CYDATIA.Client.Events.Model.Attributes.EventOrigin(CYDATIA.Client.Events.Model.EventOrigin.Service)]

namespace BravoTro.MigrationAssistant.CVService
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main(string[] args)
        {
            try
            {
                System.Net.ServicePointManager.DefaultConnectionLimit = 10; //Sets the number of connection to be 10 for concurrent requests

                // Logging is set up once per process, to the service's log file.
                var kernel = NinjectKernelConfig.GenerateKernel();
                LoggingHelper.SetupLogging(ApplicationConstants.LocalFiles.LogFiles.Service, kernel.Get<IEventDispatcher>());
                var service = kernel.Get<BravoTroService>();

                // When run from a console, the service is driven by hand: it is started with the
                // command-line arguments, kept running until Enter is pressed, then stopped.
                if (Environment.UserInteractive)
                {
                    service.Start(args);
                    Console.WriteLine(@"Press enter to exit.");
                    Console.ReadLine();
                    service.Stop();
                }
                else
                {
                    // Blocks until the service control manager stops the service.
                    ServiceBase.Run(service);
                }
            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Exception occurred when attempting to start CYDATIA Service", e, TraceEventType.Error, 3999999);
                throw;
            }
        }
    }
}
