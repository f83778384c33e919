using System;
using System.Diagnostics;

namespace GALLANIX.RALDEZO.Common.Logging
{
    /// <summary>
    /// Console trace listener.
    /// </summary>
    public class ConsoleTraceListener : BaseTraceListener
    {
        /// <summary>
        /// The <see cref="System.Diagnostics.TraceListener"/> that will write the actual trace
        /// </summary>
        /// <returns>The <see cref="System.Diagnostics.TraceListener"/> trace writer.</returns>
        protected override ITraceWriter Writer
        {
            // Every access builds a new ConsoleTraceWriter, so no writer state carries over
            // between reads of this property.
            get { return new ConsoleTraceWriter(); }
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleTraceListener"/> class.
        /// </summary>
        /// <param name="assemblyTypeMethod">Assembly type method.</param>
        public ConsoleTraceListener(String assemblyTypeMethod)
            : base(assemblyTypeMethod) { }
    }
}
