namespace GALLANIX.RALDEZO.Common.Api
{
    /// <summary>
    /// API call outcome with its result, error text and a save-only flag.
    /// </summary>
    public interface IApiResponse<out T>
    {
        bool Success { get; }
        T Result { get; }
        string Error { get; }
        bool SaveOnly { get; }
    }
}
