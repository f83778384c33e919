using System;
using System.Collections.Generic;

namespace GALLANIX.RALDEZO.Common.Localization
{
	/// <summary>
	/// Simple ASCII alphabetic generator (A-Z)
	/// </summary>
	public class EnglishAlphabetGenerator : IAlphabetGenerator
	{
		public IEnumerable<Char> GetAlphabet()
		{
			// 26 uppercase letters only. Lowercase is not produced.
			for (char c = 'A'; c <= 'Z'; c++) 
				yield return c;
		}
	}
}
