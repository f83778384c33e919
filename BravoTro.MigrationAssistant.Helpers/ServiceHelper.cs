/*
 * Wraps ServiceController to start, stop or restart a Windows service by name, waiting up to a
 * given timeout for the target status. Each method builds its own controller. Failures are caught
 * and logged, not thrown: a WaitForStatus timeout, a start or stop request in the wrong state, or
 * an unknown service name. StopService and StartOrStopWindowsService report failures as false.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class ServiceHelper
    {
        /// <summary>
        /// Starts a Windows Service
        /// </summary>
        public static void StartService(string serviceName, int timeoutMilliseconds)
        {
            // There is no state check, so starting a service that is already running throws, and
            // that is caught and logged like any other failure.
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                LoggingHelper.Log("Starting Service: " + serviceName, TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Exception Starting Service: " + serviceName, ex, TraceEventType.Error, (int)LogEventId.ServiceHelperStartServiceError);
            }
        }

        /// <summary>
        /// Stops a Service
        /// </summary>
        /// <returns>true if the service was running and got stopped</returns>
        public static bool StopService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);

            try
            {
                // A service that is still starting first gets the whole timeout to reach Running,
                // so the total wait can reach twice timeoutMilliseconds (40000 ms for
                // CloseWSearchService's default of 20 s).
                if (service.Status.Equals(ServiceControllerStatus.StartPending))
                {
                    TimeSpan timeoutCustomStart = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                    LoggingHelper.Log("Waiting for Service to start so we can stop it: " + serviceName, TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
                    service.WaitForStatus(ServiceControllerStatus.Running, timeoutCustomStart);
                }
                // A stopped or stopping service skips this block and gets false.
                if (service.Status.Equals(ServiceControllerStatus.Running))
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                    LoggingHelper.Log("Stopping Service: " + serviceName, TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    LoggingHelper.Log("Service: " + serviceName + " status: " + service.Status, TraceEventType.Verbose, (int)LogEventId.ClientAppLog);

                    // Reached only after WaitForStatus has seen Stopped; a timeout throws into the
                    // catch and gives false.
                    return true;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Exception Stopping Service: " + serviceName, ex, TraceEventType.Error, (int)LogEventId.ServiceHelperStopServiceError);
            }

            return false;
        }

        
        /// <summary>
        /// Restarts a Service if it's running
        /// </summary>
        public static void RestartServiceIfRunning(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                // Any state but Running, including the pending ones, only logs and leaves the
                // service as it is.
                if (service.Status == ServiceControllerStatus.Running)
                {
                    LoggingHelper.Log("Stopping Service: " + serviceName, TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                    // Each wait gets the full timeout, so a restart can take up to twice
                    // timeoutMilliseconds.
                    timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                    LoggingHelper.Log("Starting Service: " + serviceName, TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
                else
                {
                    LoggingHelper.Log("Service: " + serviceName + " is not running", TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
                }

            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Exception Restarting Service: " + serviceName, ex, TraceEventType.Error, (int)LogEventId.ServiceHelperRestartServiceError);
            }
        }

        /// <summary>
        /// This method will start or stop given windows service (used to reset the outlook search engine)
        /// </summary>
        /// <param name="serviceName">name of the service i.e Wsearch (window search)</param>
        /// <param name="start">start or stop</param>
        /// <returns>true/false</returns>
        public static bool StartOrStopWindowsService(string serviceName, bool start)
        {
            bool controllerIOCompleted = true;

            ServiceController servicecontroller = new ServiceController(serviceName);    //name of windows service 
            try
            {
                // Fixed 20-second wait, whatever timeouts the other methods in this class are
                // given.
                int timeoutmiliseconds = 20000;

                if (start)
                {
                    servicecontroller.Start();
                    servicecontroller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(timeoutmiliseconds));
                }
                else
                {
                    servicecontroller.Stop();
                    servicecontroller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(timeoutmiliseconds));
                }

                ClientAppLogging.Log(string.Format("{0} {1} service", start ? "Started" : "Stopped", serviceName), TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
            }
            catch
            {
                // Any failure, including a timeout or a request that does not fit the current
                // state, is logged at Verbose level without the exception and reported as false.
                ClientAppLogging.Log(string.Format("Failed to {0} service {1}", start ? "start" : "stop", serviceName), TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
                controllerIOCompleted = false;
            }

            return controllerIOCompleted;
        }

        




    }
}
