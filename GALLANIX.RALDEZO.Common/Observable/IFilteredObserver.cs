/*
 * An IObserver that also decides, through Pass, whether an observation qualifies.
 */
using System;

namespace GALLANIX.RALDEZO.Common.Observable
{
    public interface IFilteredObserver<T> : IObserver<T>
    {
        bool Pass(T observation);
    }
}
