namespace GALLANIX.Common.Types
{
    /// <summary>
    /// This interface expresses the contract on an object that contains
    ///  meta data about a large object (implementing <see cref="IStreamableObject"/>).
    /// </summary>
    public interface IStreamableObjectInfo
    {
        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether the large object that is
        ///  the counterpart to this information object is compressed or not.  The
        /// nullable type attempts to express that if the information is not available, we
        /// should attempt to handle it and not assume a <code>false</code> value simply because
        /// the bool were defaultable.
        /// </summary>
        bool? IsIncompressible { get; }

        #endregion
    }
}
