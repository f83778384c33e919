using System;

namespace GALLANIX.RALDEZO.Common
{
    /// <summary>
    /// Argument checks, called as Guard.ArgumentNotNull(value, "name") or value.ArgumentNotNull("name").
    /// </summary>
    public static class Guard
    {
        public static void ArgumentNotNull(this object value, string argumentName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        public static void ArgumentNotNullOrEmptyString(this string value, string argumentName)
        {
            ArgumentNotNull(value, argumentName);
            if (value.Length == 0)
            {
                throw new ArgumentException("The value must not be empty.", argumentName);
            }
        }

        public static void ArgumentNotZeroOrNegativeValue(this int value, string argumentName)
        {
            if (value <= 0)
            {
                throw new ArgumentOutOfRangeException(argumentName, value, "The value must be greater than zero.");
            }
        }
    }
}
