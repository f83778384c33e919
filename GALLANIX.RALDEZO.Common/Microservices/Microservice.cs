/*
 * Runs a long-lived service body inside a logging context tagged with the service's name. Run
 * blocks on the subclass's RunImplAsync and logs when it starts and ends. A cancellation-caused
 * failure is logged as a cancel, while any other exception is logged as critical before a pause.
 * ServiceExitted is then raised in every case. Subclasses can ask their host to stop them through
 * FireShutdownRequest, and Dispose follows the standard pattern with an empty overridable hook.
 */
using System;
using System.Collections.Specialized;
using System.Threading;
using System.Threading.Tasks;
using Contextually;
using GALLANIX.RALDEZO.Common.Logging;

namespace GALLANIX.RALDEZO.Common.Microservices
{
    public abstract class Microservice : IMicroservice, IDisposable
    {
        protected Microservice() : this(null)
        {
        }

        protected Microservice(string name)
        {
            Name = name;
            // GetType() gives the runtime subclass, so log entries carry the concrete service type
            // rather than Microservice.
            Logger = LogManager.GetInstance(GetType());
        }

        protected ILogger Logger;

        public event Action<IMicroservice> ShutdownRequestedEvent;

        protected void FireShutdownRequest()
        {
            ShutdownRequestedEvent?.Invoke(this);
        }

        public string Name { get; set; }

        public virtual bool RestartOnExit { get; set; }

        public void Run(CancellationToken token)
        {
            // Name can still be null here if the parameterless constructor was used and Name was
            // never set.
            var customData = new NameValueCollection {["MicroserviceName"] = Name};

            using (Relevant.Info(customData))
            {
                try
                {
                    Logger.Info("Starting Service: {0}", Name);

                    // Wait() blocks this thread, and task faults surface wrapped in
                    // AggregateException, which is why the filter below checks InnerException.
                    RunImplAsync(token).Wait();

                    Logger.Info("Ending Service: {0}", Name);
                }
                catch (AggregateException ex) when (token.IsCancellationRequested && ex.InnerException is OperationCanceledException)
                {
                    // Only reached when the token is cancelled and the first inner exception is an
                    // OperationCanceledException; otherwise the general handler logs it as
                    // critical.
                    Logger.Info("Service cancelled: {0}", Name);
                }
                catch (Exception ex)
                {
                    Logger.Critical(
                        "Microservice threw an exception. Since we're now going to exit the Run() method, all other microservices running on this machine will get cancelled.  it would be better to go back into the RunImpl(): " +
                        ex.Walk());

                    // A pause of up to 10 seconds after a crash, cut short by cancellation;
                    // ServiceExitted fires only once it ends.
                    token.WaitHandle.WaitOne(10000);
                }
                finally
                {
                    Logger.Warning("Microservice Run() completed, performing finally()");
                    // Runs after success, cancellation or failure alike.
                    ServiceExitted?.Invoke(this);
                }
            }
        }

        protected abstract Task RunImplAsync(CancellationToken token);

        public event Action<IMicroservice> ServiceExitted;
        public IServiceController ServiceController { get; set; }
        public int InstanceNumber { get; set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Override to release resources; disposing is true when reached through Dispose().
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public string GroupName { get; set; }
    }
}
