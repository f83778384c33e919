using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.WindowsAzure.ServiceRuntime;
using Ninject;
using Ninject.Activation;
using Ninject.Extensions.Conventions;

using GALLANIX.Common.Configuration;

using GALLANIX.RALDEZO.Common.Logging;
using GALLANIX.RALDEZO.Common.PerfCounters;

namespace GALLANIX.RALDEZO.Common.Microservices
{
    /// <summary>
    /// Created through dependency injection to coordinate microservices
    /// </summary>
    public sealed class ServiceController : IServiceController, IEnumerable<IMicroservice>
    {
        private static readonly ILogger _logger = LogManager.GetInstance<ServiceController>();

        /// <summary>
        /// Groups a service with the kernel that built it and the task that runs it, so the three
        /// are added and removed together under _lock.
        /// </summary>
        private class ServiceRegistration
        {
            public IKernel Kernel { get; set; }
            public IMicroservice Instance { get; set; }
            public Task RunTask { get; set; }
        }

        private readonly Dictionary<string, ServiceRegistration> _services = new Dictionary<string, ServiceRegistration>();
        private readonly object _lock = new object();

        private CancellationTokenSource _tokenSource;
        private bool _started;
        private readonly Func<ServiceControllerConfig> _configProvider;
        private readonly IMicroServiceFromConfigBuilder _serviceBuilder;
        private readonly IPerfCountersAnalyticsAgent _perfCountersAnalyticsAgent;

        /// <summary>
        /// Constructor only used by tests
        /// </summary>
        /// <param name="tokenSource"></param>
        [Obsolete("Do not use this constructor, use DI instead using IServiceController")]
        public ServiceController(CancellationTokenSource tokenSource)
        {
            // This constructor sets no config provider result, so Run builds services from a null
            // config; the builder here is also constructed with null.
            _tokenSource = tokenSource;
            _configProvider = () => null;
            _serviceBuilder = new MicroServiceFromConfigBuilder(null);
            var kernel = new StandardKernel(
                new NinjectModule(),
                new BravoTro.Bcl.PerfCounters.NinjectModule()
                );
            _perfCountersAnalyticsAgent = kernel.Get<IPerfCountersAnalyticsAgent>();
        }

        /// <summary>
        /// Constructor only used by tests
        /// </summary>
        /// <param name="tokenSource"></param>
        /// <param name="configuration"></param>
        [Obsolete("Do not use this constructor, use DI instead using IServiceController")]
        public ServiceController(CancellationTokenSource tokenSource, ServiceControllerConfig configuration) : this(tokenSource)
        {
            _configProvider = () => configuration;
        }

        /// <summary>
        /// Constructor called by conventional DI Resolver
        /// </summary>
        /// <param name="configProvider">Provides reloadable config, is invoked once during Run to load all configurations</param>
        /// <param name="serviceBuilder"></param>
        public ServiceController(Func<ServiceControllerConfig> configProvider, 
            IMicroServiceFromConfigBuilder serviceBuilder, 
            IPerfCountersAnalyticsAgent perfCountersAnalyticsAgent)
        {
            _configProvider = configProvider;
            _serviceBuilder = serviceBuilder;
            _perfCountersAnalyticsAgent = perfCountersAnalyticsAgent;
        }

        public void Add(IMicroservice service)
        {
            AddInternal(service, null);
        }

        private void AddInternal(IMicroservice service, IKernel kernel)
        {
            lock (_lock)
            {
                if (_started)
                {
                    _logger.Warning("AddInternal() called with _started true.  Hopefully we're re-starting a faulted service");
                }

                // A service added after cancellation is silently dropped rather than registered,
                // so nothing new starts while the controller is shutting down. Before Run the
                // controller built by DI has no token source yet.
                if (_tokenSource?.IsCancellationRequested != true)
                {
                    // Names are the dictionary key; a duplicate name throws while holding the
                    // lock, leaving the existing registration untouched.
                    if (_services.ContainsKey(service.Name) == true)
                    {
                        throw new ArgumentException("A service already exists with that name.");
                    }
                    service.ServiceController = this;
                    service.ServiceExitted += OnServiceExit;
                    service.ShutdownRequestedEvent += OnShutdownRequest;
                    // The task is created cold and started in Run, so a service added before Run
                    // does not begin until every configured service is registered; one added
                    // while running starts here. The token is read when the task runs, after Run
                    // has replaced _tokenSource with the linked source.
                    var task = new Task(() => service.Run(_tokenSource.Token), TaskCreationOptions.LongRunning);
                    _services[service.Name] = new ServiceRegistration()
                    {
                        Kernel = kernel,
                        Instance = service,
                        RunTask = task
                    };
                    if (_started)
                    {
                        task.Start();
                    }
                }
            }
        }


        //Pulls configuration and kicks off services quickly so that resources don't get stuck trying to connect to SQL on startup
        //(Ninject kernel will hit sql synchronously on creation)
        void CreateServicesFromConfiguration()
        {
            // Invoked once per Run; any later config change is not seen until the next Run.
            var startConfig = _configProvider(); //May cache depending on Config loader
            //Add all services in config
            foreach (var kv in _serviceBuilder.BuildAllFromConfiguration(startConfig))
            {
                AddInternal(kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// Any single service asking for shutdown cancels the shared token, which stops every
        /// service, not only the caller.
        /// </summary>
        private void OnShutdownRequest(IMicroservice service)
        {
            _tokenSource.Cancel();
        }

        /// <summary>
        /// Blocking call that stops and starts controlled microservices if they fail.  Ultimately
        /// will exit on an unhandled top level exception
        /// </summary>
        public void Run(TimeSpan waitOnFault, CancellationToken cancellationToken = default(CancellationToken))
        {
            _logger.Info("Service controller starting.");

            // Role events are only wired when running under the role host; outside it, shutdown
            // comes only from the token passed in or from a service.
            if (RoleEnvironment.IsAvailable)
            {
                // Here the roleEnvironment_Changed event to the RoleEnvironment.Changed event.  
                RoleEnvironment.Changed += RoleEnvironment_Changed;
                RoleEnvironment.Changing += RoleEnvironment_Changing;
                RoleEnvironment.Stopping += RoleEnvironment_Stopping;
            }
            _perfCountersAnalyticsAgent.Start();

            //Allow this service controller to run as a second order process controlled by another service controller
            if (_tokenSource != null)
            {
                _tokenSource = CancellationTokenSource.CreateLinkedTokenSource(_tokenSource.Token, cancellationToken);
            }
            else
            {
                _tokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            }

            CreateServicesFromConfiguration();

            Task[] tasks;

            lock (_lock)
            {
                // Services are created before this check, so a second call still builds and adds
                // services before it throws.
                if (_started || _tokenSource.IsCancellationRequested)
                {
                    throw new Exception("Service controller has already been started");
                }

                _started = true;

                var namedValueCollection = new NameValueCollection();
                foreach (var kv in _services)
                {
                    var microserviceName = kv.Key;
                    namedValueCollection["MicroserviceName"] = microserviceName;
                    _logger.Info(namedValueCollection, "Service controller starting: {0}", microserviceName);
                    kv.Value.RunTask.Start();
                }

                // Read under the lock, since OnServiceExit removes entries under it; the array
                // captured here is what the rest of Run waits on.
                tasks = _services.Select(kv => kv.Value.RunTask).ToArray();
            }

            // WaitAny, and then WAIT for the rest for at most waitOnFault!
            // This forces all tasks to have completed or be attempting to complete (e.g. HTTP Server graceful shutdown) after they raise Cancelation.
            Task.WaitAny(tasks);

            // Only the first faulted task is rethrown; faults in other tasks are only logged in
            // the status loop below.
            var faulted = tasks.FirstOrDefault(t => t.Status == TaskStatus.Faulted);
            if (faulted != null)
            {
                _logger.Critical($"Task {faulted.Id} faulted with Status {faulted.Status} and Exception: {faulted?.Exception?.Walk() ?? "no exception"}");
            }
            else
            {
                _logger.Warning("First task completed but not faulted.");
            }

            // If the first task ended on its own, cancelling here forces the others to stop so the
            // whole role exits instead of running partially.
            if (!_tokenSource.IsCancellationRequested)
            {
                _logger.Warning("One of the Microservices exited, but it wasn't because of a Cancellation Request, so triggering a cancel on the cancellationToken so other Microservices will exit and Azure can repair this VM.");
                _tokenSource.Cancel();
            }

            _logger.Warning("Waiting for other tasks to complete.");
            // The result is discarded on purpose; after waitOnFault elapses Run proceeds even if
            // some tasks are still running, which the status loop reports as critical.
            _ = Task.WaitAll(tasks, waitOnFault); //waits for at most waitOnFault until we throw the TaskFault.  Hopefully gives HttpServer time to finish gracefully
                                                  //   exiting and Azure service host time to recognize the end of cancelation token.

            _logger.Warning("All tasks now completed");
            // RoleEnvironment_Stopping polls this flag, so clearing it releases that handler once
            // all tasks have ended or the wait has timed out.
            _started = false;

            //LOG all statuses
            foreach (var task in tasks)
            {
                if (task.Status == TaskStatus.Running)
                {
                    _logger.Critical($"Task {task.Id} finished with Status {task.Status}");
                }
                else
                {
                    _logger.Info($"Task {task.Id} finished with Status {task.Status} and Exception: {task?.Exception?.Walk() ?? "no exception"}");
                }
            }
            //After logging, if a task faulted, re-throw
            if (faulted != null)
            {
                _logger.Warning("Exiting ServiceController.Run() by throwing fauted.Exception: " + (faulted?.Exception?.Walk() ?? "no exception"));
                throw faulted.Exception;
            }
            else if (tasks.All(t => t.Status == TaskStatus.Canceled))
            {
                _logger.Info("Microservice tasks all got successfully cancelled.  Exiting ServiceController.Run()");
                return;
            }
            else if (tasks.All(t => t.Status == TaskStatus.RanToCompletion))
            {
                _logger.Info("Microservice tasks all ran to completion.  Exiting ServiceController.Run()");
                return;
            }
            else
            {
                throw new Exception($"Microservice tasks exited prematurely with the following statuses: {String.Join("|", tasks.Select(t => t.Status))}");
            }
        }

        private void OnServiceExit(IMicroservice service)
        {
            _logger.Warning("Service controller exiting: {0}", service.Name);

            // Cleanup runs on the thread pool because it waits on the service's own task, and the
            // exit event is likely raised from inside that task, where waiting inline would block
            // it on itself.
            ThreadPool.QueueUserWorkItem(a =>
                        {
                            lock (_lock)
                            {
                                ServiceRegistration servReg;
                                // A service already removed, for example by a second exit event,
                                // is skipped so handlers are not detached twice.
                                if (!_services.TryGetValue(service.Name, out servReg))
                                {
                                    return;
                                }

                                _services.Remove(servReg.Instance.Name);
                                service.ServiceExitted -= OnServiceExit;
                                service.ShutdownRequestedEvent -= OnShutdownRequest;

                                try
                                {
                                    // Fault exceptions surface here; they are logged and swallowed
                                    // so the cleanup item does not take down the process.
                                    servReg.RunTask.Wait();
                                }
                                catch (Exception ex)
                                {
                                    _logger.Error(ex.ToString());
                                }
                            }
                        });
        }

        public IMicroservice this[string name]
        {
            get
            {
                // Throws KeyNotFoundException for an unknown name, including a service already
                // removed after it exited.
                return _services[name].Instance;
            }
        }

        public void Dispose()
        {
            _tokenSource?.Cancel();
            _perfCountersAnalyticsAgent.Stop();
        }

        public IEnumerator<IMicroservice> GetEnumerator()
        {
            lock (_lock)
            {
                // Copies into a list under the lock so callers can enumerate while services are
                // being added or removed.
                return _services.Values.Select(r => r.Instance).ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


        private void RoleEnvironment_Changing(object sender, RoleEnvironmentChangingEventArgs e)
        {
            try
            {
                _logger.Info($"RoleEnvironment_Changing Received by Instance {RoleEnvironment.CurrentRoleInstance.Id} of Deployment {RoleEnvironment.DeploymentId}");
            } catch { } //for extra paranoid extra careful not eat a thrown exception inside of the events since it will bring down the app
        }

        private void RoleEnvironment_Changed(object sender, RoleEnvironmentChangedEventArgs e)
        {
            try
            {
                _logger.Info($"RoleEnvironment_Changed Received by Instance {RoleEnvironment.CurrentRoleInstance.Id} of Deployment {RoleEnvironment.DeploymentId}");
            }
            catch { } //for extra paranoid extra careful not eat a thrown exception inside of the events since it will bring down the app
        }

        private void RoleEnvironment_Stopping(object sender, RoleEnvironmentStoppingEventArgs e)
        {
            try
            {
                _logger.Info($"RoleEnvironment_Stopping Received by Instance {RoleEnvironment.CurrentRoleInstance.Id} of Deployment {RoleEnvironment.DeploymentId}");

                if (!_tokenSource.IsCancellationRequested)
                {
                    _logger.Warning("Triggering Cancel on the cancellationToken so all Microservices will hopefully exit gracefully.");
                    _tokenSource.Cancel();
                }

                // Blocks role shutdown until Run clears _started, logging every ten seconds; there
                // is no upper bound here beyond how long the host allows the handler to run.
                int waitedSeconds = 0;

                while (_started)
                {
                    waitedSeconds++;
                    if ((waitedSeconds % 10) == 0)
                        _logger.Info($"Waiting for all Microservices to successfully cancel.  Waited {waitedSeconds} seconds");
                    Thread.Sleep(1000);
                }

                _logger.Info($"Exiting RoleEnvironment_Stopping.");
            }
            catch (Exception ex) {
                _logger.Error("Exception in RoleEnvironment_Stopping: " + ex.Message + ex.StackTrace);
            }
            // Extra delay after the wait, applied even when the handler caught an exception,
            // giving logs and services a little more time before the role stops.
            Thread.Sleep(5000);
        }
    }
}
