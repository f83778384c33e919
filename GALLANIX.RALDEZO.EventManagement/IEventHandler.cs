namespace GALLANIX.RALDEZO.EventManagement
{
   /// <summary>
   /// Events Handlers are responsible for processing events
   /// </summary>
   public interface IEventHandler
   {
   }

   /// <summary>
   /// Defines the required method for implementing event handlers
   /// </summary>
   /// <typeparam name="T">The type of event.</typeparam>
   public interface IEventHandler<in T> : IEventHandler where T : IEvent
   {
      /// <summary>
      /// Handles the specified event.
      /// </summary>
      /// <param name="event">The event to handle.</param>
      void HandleEvent(T @event);
   }
}
