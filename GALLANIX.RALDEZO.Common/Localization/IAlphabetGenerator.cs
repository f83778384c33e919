using System.Collections;
using System.Collections.Generic;

namespace GALLANIX.RALDEZO.Common.Localization
{
    /// <summary>
    /// Supplies the characters of an alphabet in order.
    /// </summary>
    public interface IAlphabetGenerator
    {
        IEnumerable<char> GetAlphabet();
    }
}
