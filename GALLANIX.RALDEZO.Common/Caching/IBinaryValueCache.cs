using System;

namespace GALLANIX.RALDEZO.Common.Caching
{
    /// <summary>
    /// Cache of byte or typed values with optional expiry and named locks.
    /// </summary>
    public interface IBinaryValueCache
    {
        void SetValue(string key, byte[] value, TimeSpan? expiry = null);
        void SetValue<T>(string key, T value, TimeSpan? expiry = null);
        byte[] GetValue(string key);
        T GetValue<T>(string key);
        /// <summary>
        /// lockTimeout is an int with a default of 5; its unit is not given by the signature.
        /// </summary>
        T GetOrSetValue<T>(string key,Func<T> getValueFunction, TimeSpan? expiry = null, bool lockAction = false, int lockTimeout = 5);
        bool DeleteValue(string key);
        bool AcquireLock(string key, int expiryInMinutes);
        bool FreeLock(string key);
    }
}
