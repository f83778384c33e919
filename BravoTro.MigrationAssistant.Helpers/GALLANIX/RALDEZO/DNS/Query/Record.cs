namespace GALLANIX.RALDEZO.DNS.Query
{
    /// <summary>
    /// Base of the DNS records an IRecordReader reads.
    /// </summary>
    public abstract class Record
    {
    }
}
