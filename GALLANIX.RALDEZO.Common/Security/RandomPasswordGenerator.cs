/*
 * Exposes the static RandomPassword.Generate overloads through the IPasswordGenerator interface,
 * passing each call and its arguments through unchanged.
 */
namespace GALLANIX.RALDEZO.Common.Security
{
	public class RandomPasswordGenerator : IPasswordGenerator
	{
		public string Generate()
		{
			return RandomPassword.Generate();
		}

		public string Generate(int length)
		{
			return RandomPassword.Generate(length);
		}

		public string Generate(int minLength, int maxLength)
		{
			return RandomPassword.Generate(minLength, maxLength);
		}
	}
}
