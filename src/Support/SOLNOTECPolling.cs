/*
 * Calls onTimedout every few seconds on its own background thread. Failed() makes the next call
 * come at once the first time; each later Failed() doubles the wait, up to backoffMaximum, and
 * the next call comes after that new wait. Every polling belongs to a scope object (ambient by
 * default), and release(scope) disposes all live pollings of that scope. The thread sleeps in
 * Monitor.Wait on the lock, so Dispose and Failed wake it; Dispose does not wait for it to end.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
  {
  public class SOLNOTECPolling : IDisposable
    {
    public static object ambient;

    public object scope;
    public bool lowPriority = true;
    public Action<string, Exception> onException;
    public Action onTimedout;
    public int backoffMaximum;                          // Seconds; 0 means no cap

    private static readonly List<SOLNOTECPolling> live = new List<SOLNOTECPolling>();
    private static readonly object liveLock = new object();

    private Thread _thread;
    private long _wait;                                 // Current wait in milliseconds
    private long _due;                                  // Environment.TickCount64 of the next poll
    private int _failures;
    private bool _disposed;

    private readonly object _lock = new object();

    public SOLNOTECPolling()
      {
      scope = ambient;

      lock (liveLock)
        { live.Add(this); }
      }

    public static void release(object scope)
      {
      if (scope == null)
        return;

      List<SOLNOTECPolling> found;
      lock (liveLock)
        { found = live.FindAll(p => ReferenceEquals(p.scope, scope)); }

      foreach (SOLNOTECPolling p in found)
        p.Dispose();
      }

    public void Start(int seconds)
      {
      lock (_lock)
        {
        if (_disposed || (_thread != null))
          return;

        _wait = Math.Max(1, seconds) * 1000L;
        _due = Environment.TickCount64 + _wait;

        // Failures recorded before Start take effect now, in order.
        for (int failure = 1; failure <= _failures; failure++)
          backoff(failure);

        _thread = new Thread(run)
          {
          IsBackground = true,
          Name = "SOLNOTECPolling",
          Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal
          };
        _thread.Start();
        }
      }

    public void Failed()
      {
      lock (_lock)
        {
        if (_disposed)
          return;

        _failures++;
        if (_thread == null)
          return;

        backoff(_failures);
        Monitor.PulseAll(_lock);
        }
      }

    public void Dispose()
      {
      lock (_lock)
        {
        _disposed = true;
        Monitor.PulseAll(_lock);
        }

      lock (liveLock)
        { live.Remove(this); }
      }

    //-------------------------------------------------

    // Called with the lock held. The wait never shrinks, even when backoffMaximum is below the
    // polling interval, and int.MaxValue ms is the longest single Monitor.Wait.
    private void backoff(int failure)
      {
      long now = Environment.TickCount64;

      if (failure == 1)
        {
        _due = now;
        return;
        }

      long cap = (backoffMaximum > 0) ? Math.Min(backoffMaximum * 1000L, int.MaxValue) : int.MaxValue;
      _wait = Math.Max(_wait, Math.Min(_wait * 2, cap));
      _due = now + _wait;
      }

    private void run()
      {
      for (; ; )
        {
        Action action;

        lock (_lock)
          {
          for (; ; )
            {
            if (_disposed)
              return;

            long left = _due - Environment.TickCount64;
            if (left <= 0)
              break;

            Monitor.Wait(_lock, (int)Math.Min(left, int.MaxValue));
            }

          // The next regular poll is set before the call, so a Failed() from inside it wins.
          _due = Environment.TickCount64 + _wait;
          action = onTimedout;
          }

        try
          {
          action?.Invoke();
          }

        catch (Exception ex)
          {
          try
            {
            onException?.Invoke("SOLNOTEC.Support.Polling.onTimedout", ex);
            }

          // Nowhere left to report it, and the polling must go on.
          catch { }
          }
        }
      }
    }
  }
