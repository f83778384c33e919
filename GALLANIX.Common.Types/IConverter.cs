using System;

namespace GALLANIX.Common.Types
{
    /// <summary>
    /// Converter interface.
    /// </summary>
    public interface IConverter<source, output>
    {
        /// <summary>
        /// Convert the Input to type Ouput.
        /// </summary>
        output Convert(source input);
    }
}
