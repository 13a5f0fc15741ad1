/*
 * Wake-on-LAN. parseMac reads a MAC written as six two-digit hex groups, separated throughout by
 * either '-' or ':'. wake sends the magic packet (six 0xFF bytes, then the MAC sixteen times) by
 * UDP to the device's own address, count times, and returns how many went out.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace SOLNOTEC.Support
  {
  public static class SOLNOTECUdp
    {
    private const int cMacLength = 6;
    private const int cMacRepeats = 16;

    public static byte[] parseMac(string mac)
      {
      if (mac == null)
        return null;

      // Six groups of two digits and five separators, for example "00-1A-2B-3C-4D-5E".
      string text = mac.Trim();
      if (text.Length != (cMacLength * 3) - 1)
        return null;

      char separator = text[2];
      if ((separator != '-') && (separator != ':'))
        return null;

      byte[] bytes = new byte[cMacLength];
      for (int i = 0; i < cMacLength; i++)
        {
        int at = i * 3;
        if ((i > 0) && (text[at - 1] != separator))
          return null;

        if (!char.IsAsciiHexDigit(text[at]) || !char.IsAsciiHexDigit(text[at + 1]))
          return null;

        bytes[i] = Convert.ToByte(text.Substring(at, 2), 16);
        }

      return bytes;
      }

    public static int wake(string mac, string host, int port, int count, Action<string> onConsole, Action<string, Exception> onException)
      {
      byte[] address = parseMac(mac);
      if ((address == null) || string.IsNullOrWhiteSpace(host))
        {
        onConsole?.Invoke($"Support.Udp wake skipped, bad MAC '{mac}' or host '{host}'");
        return 0;
        }

      byte[] packet = new byte[cMacLength * (cMacRepeats + 1)];
      for (int i = 0; i < cMacLength; i++)
        packet[i] = 0xFF;

      for (int i = 1; i <= cMacRepeats; i++)
        Buffer.BlockCopy(address, 0, packet, i * cMacLength, cMacLength);

      int sent = 0;
      try
        {
        IPEndPoint target = new IPEndPoint(resolve(host.Trim()), port);
        onConsole?.Invoke($"Support.Udp wake {mac} via {target}, {count} times");

        using (UdpClient udp = new UdpClient(target.AddressFamily))
          {
          for (; sent < count; sent++)
            udp.Send(packet, packet.Length, target);
          }
        }

      catch (Exception ex)
        {
        onException?.Invoke("SOLNOTEC.Support.Udp.wake", ex);
        }

      return sent;
      }

    //-------------------------------------------------

    // An IP literal is used as is; a name takes its first IPv4 address, else its first address.
    internal static IPAddress resolve(string host)
      {
      if (IPAddress.TryParse(host, out IPAddress literal))
        return literal;

      IPAddress[] all = Dns.GetHostAddresses(host);
      foreach (IPAddress a in all)
        {
        if (a.AddressFamily == AddressFamily.InterNetwork)
          return a;
        }

      if (all.Length > 0)
        return all[0];

      throw new SocketException((int)SocketError.HostNotFound);
      }
    }
  }
