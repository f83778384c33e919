using System;

using GALLANIX.RALDEZO.Common.Logging;
using GALLANIX.RALDEZO.Common.Performance;
using GALLANIX.RALDEZO.Common.Threading;

using System.Runtime.ExceptionServices;

using System.Diagnostics.Contracts;

namespace GALLANIX.RALDEZO.Common.ServiceExecution {
  /// <summary>
  /// To be implemented as sub-class for handling specific error patterns.
  /// </summary>
  public abstract class IServiceErrorProfile {

    /// <summary>
    /// Equality and hashing use only this name, so two instances with the same name count as the
    /// same profile.
    /// </summary>
    public abstract string UniqueName { get; }

    /// <summary>
    /// Identify an exception or failure pattern that's relevant to a derivative ErrorProfile.
    /// </summary>
    /// <param name="ex"></param>
    /// <returns></returns>
    public abstract bool Identify(Exception ex);

    public virtual bool IsResourceError {
      get {
        return false;
      }
    }
    /// <summary>
    /// Compared to failure count.
    /// </summary>
    public virtual int MaxFails {
      get {
        // Default limit for the failure count. Profiles may override it.
        return 3;
      }
    }

    /// <summary>
    /// Handle for the derived profile which needs to handle the resource explicitly.
    /// </summary>
    public virtual void Handle<TResource, TPerfSample>(TResource resource, ICallContext<TResource, TPerfSample> context, Exception ex, int failCount)
      where TResource : class where TPerfSample : IPerformanceSample {
      // The default overloads chain down: this one drops the resource, the next drops failCount,
      // and the last does nothing. Override the most specific overload the profile needs.
      this.Handle(context, ex, failCount);
    }

    /// <summary>
    /// Handle for the derived profile which does not need the access to the resource.
    /// </summary>
    public virtual void Handle<TResource, TPerfSample>(ICallContext<TResource, TPerfSample> context, Exception ex, int failCount)
      where TResource : class where TPerfSample : IPerformanceSample {
      this.Handle(context, ex);
    }

    /// <summary>
    /// Handle for the derived profile which does not need the access to the resource or the failure count.
    /// </summary>
    public virtual void Handle<TResource, TPerfSample>(ICallContext<TResource, TPerfSample> context, Exception ex)
      where TResource : class where TPerfSample : IPerformanceSample {

    }

    /// <summary>
    /// Handle for the derived profile which does not need the access to the resource.
    /// </summary>
    public virtual void Handle<TPerfSample>(ICallContext<TPerfSample> context, Exception ex, int failCount)
      where TPerfSample : IPerformanceSample {
      this.Handle(context, ex);
    }

    /// <summary>
    /// Handle for the derived profile which does not need the failure count.
    /// </summary>
    public virtual void Handle<TPerfSample>(ICallContext<TPerfSample> context, Exception ex)
      where TPerfSample : IPerformanceSample {
      // We just need a hook
    }

    public virtual object EpicFail<TResource, TPerfSample>(ICallContext<TResource, TPerfSample> context, Exception ex)
      where TResource : class where TPerfSample : IPerformanceSample {
      // Rethrows the original exception with its original stack trace preserved. The return is
      // never reached.
      ExceptionDispatchInfo.Capture(ex).Throw();
      return null;
    }
    public virtual object EpicFail<TPerfSample>(ICallContext<TPerfSample> context, Exception ex)
      where TPerfSample : IPerformanceSample {
      ExceptionDispatchInfo.Capture(ex).Throw();
      return null;
    }
    
    public override bool Equals(object obj) {
      IServiceErrorProfile profile;
      // Comparing with anything that does not cast to a profile throws ArgumentException instead
      // of returning false.
      if(!obj.TryCast(out profile)) {
        throw new ArgumentException("Another ErrorProfile object is required for comparison.");
      }
      return this.UniqueName == profile.UniqueName;
    }
    public override int GetHashCode() {
      var name = this.UniqueName;
      // A null name hashes to 0, which matches Equals treating two null names as equal.
      return name != null ? name.GetHashCode() : 0;
    }
  }
  /// <summary>
  /// Lets you use an exception to signal the blocking of a resource.
  /// </summary>
  public class PauseException : Exception {
    public int Duration { get; set; }
    public PauseException(string message, int duration)
      : base(message) {
      this.Duration = duration;
    }
  }
}
