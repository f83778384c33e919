/*
 * Counts reported memory against MaxUsage and blocks callers of Check while the running total is
 * at or above that limit. ReportNew closes the gate once the total reaches MaxUsage, and
 * ReportDelete reopens it once the total falls below again.
 */
using System.Threading;

using GALLANIX.RALDEZO.Common.Logging;

namespace GALLANIX.RALDEZO.Common.Threading {
  public class MemoryGovernor {

    private readonly object _memLock = new object();
    public int MaxUsage { get; set; }
    private int _currentUsage;
    private ManualResetEvent _memGate = new System.Threading.ManualResetEvent(true);
    public int CurrentUsage {
      get {
        lock(_memLock) {
          return _currentUsage;
        }
      }
    }

    /// <summary>
    /// The default limit is 524888000, in whatever unit callers report to ReportNew and
    /// ReportDelete.
    /// </summary>
    public MemoryGovernor(int maxUsage = 524888000) {
      MaxUsage = maxUsage;
    }

    public void Check() {
      if(this.CurrentUsage >= this.MaxUsage) {
        _memGate.WaitOne();
      }
    }

    public void ReportNew(int memory) {
      lock(_memLock) {
        _currentUsage += memory;
        if(_currentUsage >= this.MaxUsage) {
          _memGate.Reset();
        }
      }
    }
    public void ReportDelete(int memory) {
      lock(_memLock) {
        _currentUsage -= memory;
      }
      if(this.CurrentUsage < this.MaxUsage) {
        _memGate.Set();
      }
    }
  }
}
