using Newtonsoft.Json;

namespace GALLANIX.RALDEZO.Common
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// True, with the cast value, when value is a T; otherwise false and default(T).
        /// </summary>
        public static bool TryCast<T>(this object value, out T result)
        {
            if (value is T cast)
            {
                result = cast;
                return true;
            }

            result = default(T);
            return false;
        }

        public static string ToJson(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
