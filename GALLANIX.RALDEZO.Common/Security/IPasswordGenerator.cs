/*
 * Generates passwords with no length given, with a fixed length, or within a minimum-to-maximum
 * range.
 */
namespace GALLANIX.RALDEZO.Common.Security
{
    public interface IPasswordGenerator
    {
        string Generate();
        string Generate(int length);
        string Generate(int minLength, int maxLength);
    }
}
