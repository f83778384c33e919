namespace GALLANIX.Common.Types
{
    /// <summary>
    /// Controls the messaging during a license purchase.
    /// </summary>
    public enum PurchaseLicenseResponse
    {
        /// <summary>
        /// Error is zero, so an unset response reads as Error.
        /// </summary>
        Error = 0,
        AlreadyPurchased = 1,
        JustPurchased = 2,
        CreatedAlert = 3,
        AutomationScriptException = 4,
    }
}
