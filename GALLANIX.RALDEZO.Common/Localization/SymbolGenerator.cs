using System;
using System.Collections.Generic;
using System.Linq;

namespace GALLANIX.RALDEZO.Common.Localization
{
	/// <summary>
	/// Simple ASCII symbol generator (as defined in RFC 5322)
	/// </summary>
	public class SymbolGenerator : IAlphabetGenerator // As defined in RFC 5322
	{

		/// <summary>
		/// 20 characters. None overlap letters or digits, so the combined alphanumeric alphabet has
		/// no repeats.
		/// </summary>
		readonly char[] symbols = new char[] {
			'.',
			'!',
			'#',
			'$',
			'%',
			'&',
			'\'',
			'*',
			'+',
			'-',
			'/',
			'=',
			'?',
			'^',
			'_',
			'`',
			'{',
			'|',
			'}',
			'~'
		};

		public IEnumerable<Char> GetAlphabet()
		{
			return symbols.AsEnumerable();
		}
	}
}
