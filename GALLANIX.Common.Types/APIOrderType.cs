/*
 * Kinds of API order, each pinned to an explicit integer from 0 to 3.
 */
namespace GALLANIX.Common.Types
{
    public enum APIOrderType {
        Migration = 0,
        DataOnly =1,
        Backup =2,
        CloudManager = 3,
    }
}
