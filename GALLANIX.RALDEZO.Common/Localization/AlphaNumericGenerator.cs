/*
 * Yields the given alphabet (English A–Z by default), then digits 0–9, then the twenty
 * SymbolGenerator characters. With the default that is 26 + 10 + 20 = 56 characters, produced
 * lazily on each enumeration.
 */
using System.Collections.Generic;

namespace GALLANIX.RALDEZO.Common.Localization
{
	public class AlphaNumericGenerator : IAlphabetGenerator
	{
		public IAlphabetGenerator AlphabetGenerator { get; private set; }

		public AlphaNumericGenerator() : this(new EnglishAlphabetGenerator()) { }

		public AlphaNumericGenerator(IAlphabetGenerator alphabetGenerator)
		{
			AlphabetGenerator = alphabetGenerator;
		}

		public IEnumerable<char> GetAlphabet()
		{
			foreach (char c in AlphabetGenerator.GetAlphabet())
				yield return c;

			foreach (char c in new DigitGenerator().GetAlphabet())
				yield return c;

			foreach (char c in new SymbolGenerator().GetAlphabet())
				yield return c;
		}
	}
}
