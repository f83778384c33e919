namespace GALLANIX.RALDEZO.EventManagement
{
    /// <summary>
    /// Marks a type as an event that IEventDispatcher can dispatch to its IEventHandler{T}s.
    /// </summary>
    public interface IEvent
    {
    }
}
