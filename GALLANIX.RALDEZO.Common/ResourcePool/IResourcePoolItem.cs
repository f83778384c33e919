namespace GALLANIX.RALDEZO.Common.ResourcePool
{
    /// <summary>
    /// An item a pool hands out: checked out when taken, checked in when returned.
    /// </summary>
    public interface IResourcePoolItem
    {
        int Id { get; }
        void Checkout();
        void Checkin();
        void Cleanup();
    }
}
