/*
 * Minimal contract for a model that exposes a read-only Guid identifier.
 */
using System;

namespace GALLANIX.Common.Types.MaaS
{
    public interface IMaaSModel
    {
        Guid Id { get; }
    }
}
