namespace GALLANIX.Common.Types.Interfaces
{
    using System;
    using System.Linq;

    /// <summary>
    /// Enum to express the responses we get from the autodiscover calls
    /// </summary>
    public enum ResponseTypeEnum
    {
        /// <summary>
        /// OK to MissingInformation take implicit values 0 to 7; Other is fixed at 9, so 8 is
        /// unused and inserting a member shifts the earlier ones.
        /// </summary>
        OK, 
        AuthenticationException, 
        WebException, 
        HttpException, 
        XmlParsingException, 
        NonXMLResponse, 
        MissingServer,
        MissingInformation,
        Other = 9,
        Unsupported,
        UnsupportedMediaType,
        VirusInfected,
        Maintenance,
        Retry
    }
}
