using System;
using System.Collections.Generic;

namespace GALLANIX.RALDEZO.Common.Localization
{
	/// <summary>
	/// Simple ASCII digit alphabet generator
	/// </summary>
	public class DigitGenerator : IAlphabetGenerator
	{
		public IEnumerable<Char> GetAlphabet()
		{
			// Ten characters, '0' through '9' in order.
			for (char c = '0'; c <= '9'; c++)
				yield return c;
		}
	}
}
