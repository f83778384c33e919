namespace GALLANIX.Common.Types
{
    /// <summary>
    /// Tag that types can implement to express the request that they be able to
    /// convert back and forth between the type and the generic key.
    /// </summary>
    public interface IKeyable<TKey>
    {
       /// <summary>
       /// Returns the key form of this instance for the given key type.
       /// </summary>
       TKey ToKey();
    }
}
