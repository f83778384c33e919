namespace GALLANIX.RALDEZO.DNS.Query
{
    using System;

    /// <summary>
    /// Defines a reader used to parse a DNS record from a byte array
    /// </summary>
    public interface IRecordReader
    {
        /// <summary>
        /// Gets or sets the current position of the reader in the byte array
        /// </summary>
        int Position { get; set; }

        /// <summary>
        /// Reads a DNS domain name from the reader.
        /// </summary>
        /// <returns>DNS Domain Name</returns>
        string ReadDomainName();

        /// <summary>
        /// Read a DNS record from the byte array.
        /// </summary>
        /// <param name="type">type of record to read</param>
        /// <returns>A DNS record</returns>
        Record ReadRecord(Type type);
    }
}
