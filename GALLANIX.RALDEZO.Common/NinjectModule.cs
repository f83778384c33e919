using System;
using GALLANIX.Common.Configuration;
using GALLANIX.RALDEZO.Common.PerfCounters.Config;
using BravoTro.Bcl.PerfCounters;
using Ninject;
using Ninject.Extensions.Conventions;

namespace GALLANIX.RALDEZO.Common
{
    public class NinjectModule : Ninject.Modules.NinjectModule
    {
        public override void Load()
        {
            // Every class in this assembly, including non-public ones, is bound to its default
            // interfaces.
            Kernel.Bind(x => x.FromThisAssembly().IncludingNonePublicTypes().SelectAllClasses().BindDefaultInterfaces());
            // The factories the service controller and the performance-counter agent take.
            Kernel.Bind<Func<ServiceControllerConfig>>().ToConstant<Func<ServiceControllerConfig>>(() => ServiceControllerConfig.Instance.Value);
            Kernel.Bind<Func<PerfCounterMonitorConfigSection>>().ToConstant<Func<PerfCounterMonitorConfigSection>>(() => PerfCounterMonitorConfigSection.Instance.Value);
            Kernel.Bind<Func<IPerformanceCounterMonitor>>().ToMethod(context => () => context.Kernel.Get<IPerformanceCounterMonitor>());
        }
    }
}
