using System;
using System.Collections.Generic;
using GALLANIX.Common.Configuration;
using Ninject;

namespace GALLANIX.RALDEZO.Common.Microservices
{
    /// <summary>
    /// Builds the configured microservices, each instance from a kernel of its own loaded with the
    /// Ninject modules of the service's assembly and the bindings of the binder provider.
    /// </summary>
    public class MicroServiceFromConfigBuilder : IMicroServiceFromConfigBuilder
    {
        private readonly IMicroserviceKernelBinderProvider _binderProvider;

        public MicroServiceFromConfigBuilder()
            : this(null)
        {
        }

        public MicroServiceFromConfigBuilder(IMicroserviceKernelBinderProvider binderProvider)
        {
            _binderProvider = binderProvider;
        }

        public List<KeyValuePair<IMicroservice, IKernel>> BuildAllFromConfiguration(ServiceControllerConfig configuration)
        {
            var services = new List<KeyValuePair<IMicroservice, IKernel>>();
            if (configuration?.Services == null)
            {
                return services;
            }

            foreach (var element in configuration.Services)
            {
                var type = Type.GetType(element.Type, true);
                for (var instance = 0; instance < element.Instances; instance++)
                {
                    var kernel = new StandardKernel();
                    kernel.Load(type.Assembly);
                    foreach (var binder in _binderProvider?.GetKernelBinders(type) ?? new IMicroserviceKernelBinder[0])
                    {
                        binder.DoBindings(kernel);
                    }

                    var service = (IMicroservice)kernel.Get(type);
                    // The controller keys services by name, so further instances are numbered.
                    service.Name = instance == 0 ? element.Name : element.Name + "#" + instance;
                    service.InstanceNumber = instance;
                    service.GroupName = element.Group ?? element.Name;
                    service.RestartOnExit = element.RestartOnExit;
                    services.Add(new KeyValuePair<IMicroservice, IKernel>(service, kernel));
                }
            }

            return services;
        }
    }
}
