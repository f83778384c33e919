/*
 * Clears the current thread's SynchronizationContext until Dispose restores the one that Scope
 * captured, so awaits inside a using block on Scope do not post back to that context.
 */
using System;
using System.Threading;

namespace GALLANIX.RALDEZO.Common.Threading
{
    public sealed class NullSyncContext : IDisposable
    {
        SynchronizationContext _context;

	    NullSyncContext() 
	    {
	    }

	    public static IDisposable Scope
	    {
		    get
		    {
			    var scope = new NullSyncContext();
			    scope.CaptureAndSwitch();
			    return scope;
		    }
	    }

	    public void Dispose()
	    {
		    Restore();
	    }

	    void CaptureAndSwitch() 
	    {
		    _context = SynchronizationContext.Current;
		    SynchronizationContext.SetSynchronizationContext(null);
	    }

	    void Restore()
	    {
		    SynchronizationContext.SetSynchronizationContext(_context);
	    }
    }

}
