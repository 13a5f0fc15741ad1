/*
 * Sends ASCII text as UDP datagrams to a broadcast address on one fixed port, using a single IPv4
 * UdpClient with broadcasting enabled. Failures, including sends after Dispose or with a null
 * address, are passed to onException rather than thrown to the caller.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SOLNOTEC.Support
  {
  public class SOLNOTECBroadcast : IDisposable
    {
    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action<string> onMessage;

    private int _port;
    private UdpClient _udp;

    public SOLNOTECBroadcast(int port)
      {
      _port = port;
      _udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
      }

    public void Dispose()
      {
      onConsole?.Invoke("Support.Broadcast disposing");

      // The field is cleared before closing, so a later Send sees null and reports the client as
      // disposed.
      UdpClient s = _udp;
      _udp = null;

      try
        {
        s?.Close();
        }
      catch { }
      }

    //-------------------------------------------------
    // Send to 255.255.255.255

    public void Send(string message)
      {
      Send(message, IPAddress.Broadcast);
      }

    public void Send(string message, IPAddress broadcastAddress)
      {
      try
        {
        // A local copy keeps this send on one client even if Dispose runs during it.
        UdpClient s = _udp;
        if (s == null)
          throw new ObjectDisposedException("Support.Broadcast disposed");

        if (broadcastAddress == null)
          throw new ArgumentNullException("IPAdress cannot be null");

        onConsole?.Invoke($"SendBroadcast({broadcastAddress}:{_port}, {message})");

        // Null becomes an empty datagram, and characters outside ASCII are encoded as '?'.
        byte[] bytes = Encoding.ASCII.GetBytes(message ?? string.Empty);
        s.Send(bytes, bytes.Length, new IPEndPoint(broadcastAddress, _port));

        onConsole?.Invoke($"SendBroadcast({broadcastAddress}:{_port} ... sent");
        }

      catch (Exception ex)
        {
        onException?.Invoke("SOLNOTEC.Support.SendBroadcast", ex);
        }
      }
    }
  }
