namespace GALLANIX.Common.Types
{
    /// <summary>
    ///  The i email address.
    /// </summary>
    public interface IEmailAddress
    {
        #region Properties

        /// <summary>
        /// Gets or sets the display name.
        /// </summary>
        string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        string Address { get; set; }

        #endregion
    }
}
