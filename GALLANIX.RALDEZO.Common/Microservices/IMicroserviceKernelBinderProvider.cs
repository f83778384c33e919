/*
 * Returns the IMicroserviceKernelBinder array for a given service Type.
 */
using System;

namespace GALLANIX.RALDEZO.Common.Microservices
{
    public interface IMicroserviceKernelBinderProvider
    {
        IMicroserviceKernelBinder[] GetKernelBinders(Type serviceType);
    }
}
