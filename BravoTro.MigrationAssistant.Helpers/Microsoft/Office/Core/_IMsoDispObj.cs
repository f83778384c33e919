using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core {
    /// <summary>
    /// COM interop declaration of the base of Office's automation objects. Its two members
    /// (Application and Creator) are not called, so they stand as a gap of two vtable slots, which
    /// keeps the slots of the derived interfaces in place.
    /// </summary>
    [Guid("000C0300-0000-0000-C000-000000000046"), TypeIdentifier]
    [ComImport]
    public interface _IMsoDispObj {
        void _VtblGap1_2();
    }
}
