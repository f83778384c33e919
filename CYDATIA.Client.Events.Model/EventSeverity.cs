/*
 * Event severity levels in rising order, with NotSpecified at -1.
 */
namespace CYDATIA.Client.Events.Model
{
    public enum EventSeverity
    {
        NotSpecified = -1,
        Verbose = 0,
        Information,
        Warning,
        Error,
        High,
        Fatal
    }
}
