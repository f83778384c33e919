/*
 * Names the two session keys that store the first visited page, one for the current session and
 * one overall.
 */
namespace GALLANIX.Common.Types.Constants
{
    public class WebSessionConstants
    {
        public WebSessionConstants() { }

        public static string FirstVisitedPageSession = "FirstVisitedPageSession";
        public static string FirstVisitedPageEver = "FirstVisitedPageEver";
    }
}
