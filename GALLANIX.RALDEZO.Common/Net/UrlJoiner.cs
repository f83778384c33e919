/*
 * Joins a base URL and a relative path by standard URI resolution, with an overload that first
 * builds the relative part from a format string.
 */
using System;

namespace GALLANIX.RALDEZO.Common.Net
{
    public static class UrlJoiner
    {
        public static string Join(string basePath, string relativePath)
        {
            Guard.ArgumentNotNullOrEmptyString(basePath, "basePath");
            Guard.ArgumentNotNullOrEmptyString(relativePath, "relativePath");

            return new Uri(
                new Uri(basePath, UriKind.RelativeOrAbsolute),
                new Uri(relativePath, UriKind.Relative)).ToString();
        }

        public static string Join(string basePath, string relativePathFormat, params object[] args)
        {
            Guard.ArgumentNotNullOrEmptyString(basePath, "basePath");
            Guard.ArgumentNotNullOrEmptyString(relativePathFormat, "relativePathFormat");

            // Example: "users/{0}" with 5 becomes "users/5" before joining.
            return Join(basePath, string.Format(relativePathFormat, args));
        }
    }
}
