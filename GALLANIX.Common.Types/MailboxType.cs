namespace GALLANIX.Common.Types
{
    /// <summary>
    /// Used to determine the type of a mailbox, don't try and make 
    /// bitwise representations here.  It is for comparison of a type only.
    /// </summary>
    public enum MailboxType
    {
        /// <summary>
        /// Values are compared for equality only, not combined as flags.
        /// </summary>
        Individual = 772370000,
        Shared = 772370001,
        PublicFolder = 772370002,
        SharedResourceRoom = 772370003,
        SharedResourceEquipment = 772370004
    }
}
