using System;
using System.Collections.Generic;
using System.Linq;

namespace GardeNo.Utilities {
  /// <summary>
  /// A class which allows control of a global resource by blocking it.
  /// </summary>
  public class Blocker {
    #region properties and fields
    /// <summary>
    /// Holds the objects that blocks the resource.
    /// </summary>
    private readonly List<object> sources = new List<object>();
    /// <summary>
    /// The request attemps while the resource has been blocked
    /// </summary>
    private int requestAttempsWhileBlocked = 0;
    /// <summary>
    /// These backing fields are updated only by compare-and-swap in the event accessors, so
    /// handlers can be added and removed without taking the lock.
    /// </summary>
    private Action<Blocker> blocking = null;
    private Action<Blocker> unblocking = null;
    #endregion

    #region constructors
    /// <summary>
    /// Instantiates. a new blocker.
    /// </summary>
    public Blocker() { }
    #endregion

    #region events
    /// <summary>
    /// Event that is fired when the resource got blocked by some instance event handler is called only if the resource
    /// is actually blocked
    /// </summary>
    public event Action<Blocker> Blocking { add { var o = blocking; Action<Blocker> c; do { c = o; var n = (Action<Blocker>)Delegate.Combine(o, value); o = System.Threading.Interlocked.CompareExchange(ref blocking, n, c); } while (o != c); } remove { var o = blocking; Action<Blocker> c; do { c = o; var n = (Action<Blocker>)Delegate.Remove(o, value); o = System.Threading.Interlocked.CompareExchange(ref blocking, n, c); } while (o != c); } }

    /// <summary>
    /// Event that is fired when the resource got unblocked by some instance event handler is called only if the resource
    /// is actually unblocked
    /// </summary>
    public event Action<Blocker> Unblocking {add{var o = unblocking;Action<Blocker> c;do {c = o;var n = (Action<Blocker>)Delegate.Combine(o,value);o = System.Threading.Interlocked.CompareExchange(ref unblocking,n,c);}while(o!=c);}remove{var o = unblocking;Action<Blocker> c;do {c = o;var n = (Action<Blocker>)Delegate.Remove(o,value);o = System.Threading.Interlocked.CompareExchange(ref unblocking,n,c);}while(o!=c);}}
    #endregion

    #region public methods
    /// <summary>
    /// Gets the first instance that blocks the global resource in this time. The source object
    /// that has been used to block the resource at this time,is gained in the blocking event (see <see cref="Blocking"/>).
    /// </summary>
    /// <returns>The object that blocks the resource on this time or null.</returns>
    public object BlockingSource {
      get {
        lock (this) {
          // This is the earliest source still holding the block, since new sources are appended at
          // the end of the list.
          return sources.Count > 0 ? sources.First() : null;
        }
      }
    }

    /// <summary>
    /// Checks if the resoure is blocked by some instance.
    /// </summary>
    public bool IsBlocked {
      get {
        lock (this) {
          return (this.sources.Count > 0);
        }
      }
    }

    /// <summary>
    /// The number of requests to use the global resource while it has been blocked. For each time the resource is not blocked by
    /// some instnace this number is reset to zero.
    /// </summary>
    public int ResourceRequestAttempsWhileBlocked {
      get {
        lock (this) {
          return this.requestAttempsWhileBlocked;
        }
      }
    }

    /// <summary>
    /// Indicates whether the resource has been requested while it was blocked.
    /// </summary>
    public bool IsResourceRequestedWhileBlocked {
      get {
        // Reads the count through the property, which takes the lock itself.
        return ResourceRequestAttempsWhileBlocked > 0;
      }
    
    }

    /// <summary>
    /// Checks if the resource can be requested for this object will will return 
    /// <code>true</code> if the blocker is unblocked and <code>false</code> if 
    /// it has been blocked. If the resource cannot be used, i.e. a method returns
    /// <code>false</code>, then <see cref="ResourceRequestAttempsWhileBlocked"/> is
    /// incremented by 1.
    /// </summary>
    public bool RequestResource() {
      lock (this) {
        // The counter grows only while blocked; it is reset when the resource goes from unblocked
        // to blocked.
        if (IsBlocked) {
          requestAttempsWhileBlocked++;
          return false;
        }
      }
      // Returning true does not reserve the resource; another caller may block it right after the
      // lock is released.
      return true;
    }

    /// <summary>
    /// Blocks the resource until call of <see cref="UnBlockResource"/>.
    /// </summary>
    /// <param name="source">The object that is requesting the resource.</param>
    public void BlockResource(object source) {
      ArgumentChecker.CheckNotNull(source, "source");

      // The blocked state is read before the change, so the event fires only on a transition from
      // unblocked to blocked.
      bool blocked;
      lock (this) {
        blocked = IsBlocked;
        // A source is stored at most once, so blocking again with the same source changes nothing
        // and needs only one unblock.
        if (!sources.Contains(source)) {
          sources.Add(source);
        }

        // After this line, blocked means the state changed; IsBlocked re-enters the same lock,
        // which is allowed because Monitor locks are re-entrant.
        blocked = !(IsBlocked == blocked);
        if (blocked) {
          requestAttempsWhileBlocked = 0;
        }
      }

      var handler = blocking;
      if (blocked && handler != null) {
        // Handlers run outside the lock, so they can call back into this blocker without holding
        // it.
        handler(this);
      }
    }

    /// <summary>
    /// Unblock a resource that must have been requested before by the instance 
    /// that uses this call.
    /// </summary>
    public void UnBlockResource(object source) {
      ArgumentChecker.CheckNotNull(source, "source");

      bool unblocked;
      lock (this) {
        unblocked = IsBlocked;
        // Removing a source that never blocked has no effect and fires no event.
        sources.Remove(source);

        // True only when the last source was removed, so Unblocking fires once per full release.
        unblocked = !(IsBlocked == unblocked);
      }

      var handler = unblocking;
      if (unblocked && handler != null) {
        handler(this);
      }
    }
    #endregion
  }
}
