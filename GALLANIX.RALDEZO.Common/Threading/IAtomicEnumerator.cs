/*
 * Enumerator whose TryMoveNext advances and outputs the next value in a single call.
 */
namespace GALLANIX.RALDEZO.Common.Threading
{
    public interface IAtomicEnumerator<T>
    {
        bool TryMoveNext(out T nextValue);
    }
}
