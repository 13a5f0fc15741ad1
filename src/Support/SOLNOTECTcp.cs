/*
 * A TCP client. Link starts a background thread that resolves the host, connects, hands every
 * received chunk to onRx and, while connected, raises onHeartbeat on a timer. When the connection
 * is lost it raises onDisconnected and, with autoReconnect, waits a few seconds and connects again
 * until UnLink or Dispose. Link, UnLink and Dispose each start a new run number, and the thread
 * and the heartbeat check theirs before every callback, so an ended run goes quiet. Callbacks run
 * outside the lock, and nothing here waits for the thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
  {
  public class SOLNOTECTcp : IDisposable
    {
    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action<Exception> onInvalidAddress;
    public Action<byte[]> onRx;
    public Action onConnected;
    public Action onDisconnected;
    public Action onHeartbeat;

    public bool traceRx;
    public bool autoReconnect;
    public int heartbeatInterval;                       // Seconds; 0 or less means no heartbeat

    private const int cReconnectSeconds = 3;
    private const int cBufferSize = 4096;

    private int _run;
    private Socket _socket;
    private Timer _heartbeat;
    private bool _connected;
    private bool _disposed;

    private readonly object _lock = new object();
    private readonly object _txLock = new object();     // Keeps writes from different threads whole

    public bool isConnected
      {
      get { lock (_lock) { return _connected; } }
      }

    public bool Link(string host, int port, bool keepAlive)
      {
      if (string.IsNullOrEmpty(host))
        return false;

      int run;
      Socket socket;
      Timer heartbeat;

      lock (_lock)
        {
        if (_disposed)
          return false;

        run = endRun(out socket, out heartbeat);
        }

      close(socket, heartbeat);
      console(run, $"Support.Tcp Link({host}:{port})");

      Thread thread = new Thread(() => loop(run, host, port, keepAlive)) { IsBackground = true, Name = "SOLNOTECTcp" };
      thread.Start();
      return true;
      }

    public bool TxSend(string text)
      {
      Socket socket;
      int run;

      lock (_lock)
        {
        socket = _connected ? _socket : null;
        run = _run;
        }

      if (socket == null)
        return false;

      try
        {
        byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);

        lock (_txLock)
          { socket.Send(bytes); }

        return true;
        }

      catch (Exception ex)
        {
        fail(run, "SOLNOTEC.Support.Tcp.TxSend", ex);
        return false;
        }
      }

    public void UnLink()
      {
      Socket socket;
      Timer heartbeat;

      lock (_lock)
        { endRun(out socket, out heartbeat); }

      close(socket, heartbeat);
      }

    public void Dispose()
      {
      lock (_lock)
        { _disposed = true; }

      UnLink();
      }

    //-------------------------------------------------

    // Called with the lock held. Starts a new run, hands back what the old one owned for closing,
    // and wakes a reconnect wait so its thread sees the change and exits.
    private int endRun(out Socket socket, out Timer heartbeat)
      {
      _run++;
      socket = _socket;
      heartbeat = _heartbeat;
      _socket = null;
      _heartbeat = null;
      _connected = false;
      Monitor.PulseAll(_lock);

      return _run;
      }

    private void loop(int run, string host, int port, bool keepAlive)
      {
      try
        {
        for (; ; )
          {
          session(run, host, port, keepAlive);

          if (!autoReconnect || !pause(run))
            break;
          }
        }

      // Only a fault in this class can get here; the thread ends instead of ending the process.
      catch (Exception ex)
        {
        fail(run, "SOLNOTEC.Support.Tcp", ex);
        }
      }

    // One attempt: resolve, connect, read until the connection is gone.
    private void session(int run, string host, int port, bool keepAlive)
      {
      IPEndPoint endPoint;

      try
        {
        endPoint = new IPEndPoint(SOLNOTECUdp.resolve(host), port);
        }

      catch (Exception ex) when ((ex is SocketException) || (ex is ArgumentException))
        {
        console(run, $"Support.Tcp invalid address {host}:{port}: {ex.Message}");
        raise(run, "SOLNOTEC.Support.Tcp.onInvalidAddress", () => onInvalidAddress?.Invoke(ex));
        return;
        }

      Socket socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
      bool connected = false;

      try
        {
        if (keepAlive)
          socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

        // Published before connecting, so UnLink can close it and cut a slow connect short.
        lock (_lock)
          {
          if (_run != run)
            return;

          _socket = socket;
          }

        console(run, $"Support.Tcp connecting to {endPoint}");

        try
          {
          socket.Connect(endPoint);
          }

        catch (Exception ex) when ((ex is SocketException) || (ex is ObjectDisposedException))
          {
          console(run, $"Support.Tcp connect to {endPoint} failed: {ex.Message}");
          return;
          }

        lock (_lock)
          {
          if (_run != run)
            return;

          _connected = connected = true;

          if (heartbeatInterval > 0)
            {
            int ms = (int)Math.Min(heartbeatInterval * 1000L, int.MaxValue);
            _heartbeat = new Timer(heartbeatTick, run, ms, ms);
            }
          }

        console(run, $"Support.Tcp connected to {endPoint}");
        raise(run, "SOLNOTEC.Support.Tcp.onConnected", () => onConnected?.Invoke());

        receive(run, socket);
        }

      finally
        {
        Timer heartbeat = null;

        lock (_lock)
          {
          if (_socket == socket)
            _socket = null;

          // Left alone when UnLink or Link already took them over.
          if (_run == run)
            {
            heartbeat = _heartbeat;
            _heartbeat = null;
            _connected = false;
            }
          }

        close(socket, heartbeat);
        }

      if (connected)
        raise(run, "SOLNOTEC.Support.Tcp.onDisconnected", () => onDisconnected?.Invoke());
      }

    private void receive(int run, Socket socket)
      {
      byte[] buffer = new byte[cBufferSize];

      try
        {
        for (; ; )
          {
          int count = socket.Receive(buffer);
          if (count <= 0)
            {
            console(run, "Support.Tcp closed by the remote end");
            return;
            }

          byte[] bytes = new byte[count];
          Buffer.BlockCopy(buffer, 0, bytes, 0, count);

          if (traceRx)
            console(run, "Support.Tcp rx: " + Encoding.UTF8.GetString(bytes));

          raise(run, "SOLNOTEC.Support.Tcp.onRx", () => onRx?.Invoke(bytes));

          if (!current(run))
            return;
          }
        }

      catch (Exception ex) when ((ex is SocketException) || (ex is ObjectDisposedException))
        {
        console(run, "Support.Tcp receive failed: " + ex.Message);
        }
      }

    // Waits before the next attempt; false when the run ended meanwhile.
    private bool pause(int run)
      {
      console(run, $"Support.Tcp retrying in {cReconnectSeconds} s");

      long until = Environment.TickCount64 + (cReconnectSeconds * 1000L);

      lock (_lock)
        {
        for (; ; )
          {
          if (_run != run)
            return false;

          long left = until - Environment.TickCount64;
          if (left <= 0)
            return true;

          Monitor.Wait(_lock, (int)left);
          }
        }
      }

    private void heartbeatTick(object state)
      {
      int run = (int)state;

      lock (_lock)
        {
        if ((_run != run) || !_connected)
          return;
        }

      raise(run, "SOLNOTEC.Support.Tcp.onHeartbeat", () => onHeartbeat?.Invoke());
      }

    //-------------------------------------------------

    private bool current(int run)
      {
      lock (_lock)
        { return _run == run; }
      }

    private void raise(int run, string name, Action call)
      {
      if (!current(run))
        return;

      try
        {
        call();
        }

      catch (Exception ex)
        {
        fail(run, name, ex);
        }
      }

    private void fail(int run, string name, Exception ex)
      {
      if (!current(run))
        return;

      try
        {
        onException?.Invoke(name, ex);
        }

      // Nowhere left to report it; the thread must go on.
      catch { }
      }

    private void console(int run, string text)
      {
      raise(run, "SOLNOTEC.Support.Tcp.onConsole", () => onConsole?.Invoke(text));
      }

    private static void close(Socket socket, Timer heartbeat)
      {
      heartbeat?.Dispose();

      if (socket == null)
        return;

      // Shutdown also wakes a thread blocked in Receive; it throws when never connected.
      try
        {
        socket.Shutdown(SocketShutdown.Both);
        }

      catch { }

      socket.Close();
      }
    }
  }
