namespace GALLANIX.Common.Configuration
{
    /// <summary>
    /// A configuration element that names its own key within a ConfigCollection.
    /// </summary>
    public interface IConfigKey
    {
        string Key { get; }
    }
}
