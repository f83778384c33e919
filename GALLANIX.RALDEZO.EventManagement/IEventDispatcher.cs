/*
 * Contract for sending an event to the handlers registered for its type.
 */
namespace GALLANIX.RALDEZO.EventManagement
{
    public interface IEventDispatcher
    {
        void Dispatch<TEvent>(TEvent eventToDispatch) where TEvent : IEvent;
    }
}
