namespace GALLANIX.Common.Types
{
    using System.IO;
    using System.Threading.Tasks;

    /// <summary>
    /// This interface expresses the contract on an object that has an extremely large amount of data
    /// associated with it that, at a given memory footprint point, does not fit in memory.
    /// <remarks>
    /// This interface expresses the contract on an object that has an extremely large amount of data
    /// associated with it that, at a given memory footprint point, does not fit in memory.
    /// </remarks>
    /// </summary>
    public interface IStreamableObject
    {
        /// <summary>
        /// Returns a stream so callers can read the large data without holding it all in memory;
        /// the caller owns and should dispose the stream.
        /// </summary>
        Task<Stream> GetStreamAsync();
    }
}
