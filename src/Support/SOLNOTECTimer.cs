/*
 * Calls an action once after a delay, or again and again at an interval, on the thread pool. It
 * starts when constructed, and immediate makes the first call come at once. A repeating timer is
 * re-armed only after each call returns, so calls never overlap. Dispose stops it; a call that has
 * not started by then never starts.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
  {
  public class SOLNOTECTimer : IDisposable
    {
    private readonly Action _callback;
    private readonly bool _repeat;
    private readonly long _interval;                    // Milliseconds
    private Timer _timer;
    private bool _disposed;

    private readonly object _lock = new object();

    public SOLNOTECTimer(Action callback, double seconds, bool repeat, bool immediate)
      {
      _callback = callback;
      _repeat = repeat;
      // At least 1 ms so a zero interval cannot spin, and at most what Timer accepts.
      _interval = (long)Math.Max(1.0, Math.Min(seconds * 1000.0, 4294967294.0));

      // Held while creating, so an immediate tick cannot re-arm before _timer is set.
      lock (_lock)
        { _timer = new Timer(tick, null, immediate ? 0 : _interval, Timeout.Infinite); }
      }

    public void Dispose()
      {
      lock (_lock)
        {
        if (_disposed)
          return;

        _disposed = true;
        _timer.Dispose();
        }
      }

    //-------------------------------------------------

    private void tick(object state)
      {
      lock (_lock)
        {
        if (_disposed)
          return;
        }

      try
        {
        _callback?.Invoke();
        }

      // Callers report their own errors; this only keeps a thread pool exception from ending the
      // process.
      catch { }

      if (!_repeat)
        return;

      lock (_lock)
        {
        if (!_disposed)
          _timer.Change(_interval, Timeout.Infinite);
        }
      }
    }
  }
