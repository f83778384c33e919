namespace GALLANIX.RALDEZO.Common.Threading
{
    /// <summary>
    /// Blocking sleeps and task delays behind one interface.
    /// </summary>
    public interface IWasteTime : IThreadSleeper, ITaskDelayer
    {
    }
}
