/*
 * Watches one flag file: isSet is true while Path.Combine(dir, name) exists, and a missing
 * directory reads as not set. Start looks at once and then checks every second on a SOLNOTECTimer,
 * raising onChanged with the new value whenever it flips. Dispose stops the checks.
 */
using System;
using System.IO;

namespace SOLNOTEC.Support
  {
  public class SOLNOTECFileFlag : IDisposable
    {
    public Action<bool> onChanged;
    public Action<string, Exception> onException;

    private const double cCheckSeconds = 1.0;

    private readonly string _path;
    private SOLNOTECTimer _timer;
    private bool _isSet;
    private bool _started;
    private bool _disposed;

    private readonly object _lock = new object();

    public SOLNOTECFileFlag(string dir, string name)
      {
      // Null parts become empty, so a bad name reads as not set instead of throwing every second.
      _path = Path.Combine(dir ?? string.Empty, name ?? string.Empty);
      }

    public bool isSet
      {
      get { lock (_lock) { return _isSet; } }
      }

    public void Start()
      {
      lock (_lock)
        {
        if (_started || _disposed)
          return;

        _started = true;
        }

      look(true);

      SOLNOTECTimer timer = new SOLNOTECTimer(() => look(false), cCheckSeconds, true, false);
      lock (_lock)
        {
        // Dispose may have run meanwhile; then this timer must not survive.
        if (_disposed)
          timer.Dispose();
        else
          _timer = timer;
        }
      }

    public void Dispose()
      {
      SOLNOTECTimer timer;
      lock (_lock)
        {
        _disposed = true;
        timer = _timer;
        _timer = null;
        }

      timer?.Dispose();
      }

    //-------------------------------------------------

    private void look(bool first)
      {
      // File.Exists does not throw; any problem, such as a missing directory, gives false.
      bool now = File.Exists(_path);

      bool changed;
      lock (_lock)
        {
        if (_disposed)
          return;

        changed = !first && (now != _isSet);
        _isSet = now;
        }

      if (!changed)
        return;

      try
        {
        onChanged?.Invoke(now);
        }

      catch (Exception ex)
        {
        onException?.Invoke("SOLNOTEC.Support.FileFlag.onChanged", ex);
        }
      }
    }
  }
