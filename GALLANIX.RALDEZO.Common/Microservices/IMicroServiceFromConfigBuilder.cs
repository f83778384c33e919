/*
 * Turns a ServiceControllerConfig into a list of microservices, each paired in a KeyValuePair with
 * a Ninject IKernel.
 */
using System.Collections.Generic;
using GALLANIX.Common.Configuration;
using Ninject;

namespace GALLANIX.RALDEZO.Common.Microservices
{
    public interface IMicroServiceFromConfigBuilder
    {
        List<KeyValuePair<IMicroservice, IKernel>> BuildAllFromConfiguration(ServiceControllerConfig configuration);
    }
}
