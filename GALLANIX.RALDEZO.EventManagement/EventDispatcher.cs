using System.Linq;

namespace GALLANIX.RALDEZO.EventManagement
{
    public class EventDispatcher : IEventDispatcher
    {
        private readonly IEventHandler[] _eventHandlers;

        /// <summary>
        /// An empty array is allowed; Dispatch then does nothing.
        /// </summary>
        public EventDispatcher(IEventHandler[] eventHandlers)
        {
            _eventHandlers = eventHandlers;
        }

        /// <summary>
        /// Dispatches an event to a <see cref="IEventHandler{T}"/>
        /// </summary>
        /// <typeparam name="TEvent">The type of the event being handled</typeparam>
        /// <param name="eventToDispatch">The event being handled</param>
        public void Dispatch<TEvent>(TEvent eventToDispatch) where TEvent : IEvent
        {
            // Matching uses the compile-time type TEvent. Because IEventHandler<in T> is
            // contravariant, handlers for a base event type also receive derived events. Handlers
            // run in array order, and an exception from one stops the rest.
            foreach (var eventHandler in _eventHandlers.OfType<IEventHandler<TEvent>>())
            {
                eventHandler.HandleEvent(eventToDispatch);
            }
        }
    }
}
