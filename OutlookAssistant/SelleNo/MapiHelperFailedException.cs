using System;

namespace SelleNo
{
    /// <summary>
    /// A request to a helper process (MAPI helper, profile creator or migrator) got no answer:
    /// the helper is gone, the wait timed out or the pipe failed.
    /// </summary>
    public class MapiHelperFailedException : Exception
    {
        public MapiHelperFailedException(string message)
            : base(message)
        {
        }

        public MapiHelperFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
