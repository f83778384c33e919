namespace GALLANIX.Common.Types.Constants
{
    /// <summary>
    /// Helper enum for the enums we'll use for our Autodiscover pattern PoC
    /// </summary>
    /// <remarks>
    /// 
    /// Sequencing of Orgin for processing:
    ///  Start at top always.
    ///  Proceed down list for each additional attempt.
    ///  Some of these will be broken for now ( O365 (http only) and the public domain for xml) but
    ///  until all can be fixed, leave them in.
    /// 
    ///  Match a url to one or more orgins
    ///  Metadata set the XML type for dns (public domain always says DNS)
    ///  Learn by doing during 
    /// 
    ///  Processing DVS if got random str
    /// </remarks>
    public enum AutodiscoverOrigin
    {
        /// <summary>
        /// Declared in the order attempts proceed, starting at DNS; values 0 to 3.
        /// </summary>
        DNS = 0,
        SRV = 1,
        SCP = 2,
        Autodiscover_Office365 = 3,
        UserInput = 4,
        NotSet = 5
    }
}
