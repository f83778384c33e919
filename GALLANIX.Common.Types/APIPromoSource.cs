/*
 * Where an API promotion came from; Unknown is 0, the default value.
 */
namespace GALLANIX.Common.Types
{
    public enum APIPromoSource
    {
        Unknown = 0,
        Traditional = 1,
        Marketplace = 2,
        APIDirect = 3
    }
}
