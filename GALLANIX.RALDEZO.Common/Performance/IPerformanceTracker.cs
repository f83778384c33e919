/*
 * Non-generic tracker base with a name and a Print method that returns a string.
 */
namespace GALLANIX.RALDEZO.Common.Performance
{
    public interface IPerformanceTracker 
    {
        string Name { get; }
        string Print();
    }
}
