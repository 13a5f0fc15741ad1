/*
 * Hands debug lines to displayMessage while it is started. Log passes each line on at once, on the
 * caller's thread; while stopped, Log does nothing. A failing displayMessage never reaches the
 * caller.
 */
using System;

namespace SOLNOTEC.Support
  {
  public class SOLNOTECLogger
    {
    public Action<string> displayMessage;

    private bool _started;

    private readonly object _lock = new object();

    public void Start()
      {
      lock (_lock)
        { _started = true; }
      }

    public void Stop()
      {
      lock (_lock)
        { _started = false; }
      }

    public void Log(string message)
      {
      lock (_lock)
        {
        if (!_started)
          return;
        }

      try
        {
        displayMessage?.Invoke(message);
        }

      // Logging must not break the code that logs, so the error is dropped.
      catch { }
      }
    }
  }
