/*
 * Stand-in for the madVR Envy video processor (the real device cannot be had here).
 * This file is the device itself: a line-based TCP server on 127.0.0.1 that answers
 * commands from its own state and from a groups/profiles file and sends notifications
 * to every connection, plus a UDP listener on 127.0.0.1 that wakes it on a
 * Wake-on-LAN magic packet carrying its MAC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EnvyStandIn
{
    public class EnvyDevice : IDisposable
    {
        private const string CustomPrefix = "customProfileGroup";

        // The last three take one argument, the others none.
        private static readonly string[] Commands =
        {
            "Heartbeat", "GetMacAddress", "GetIncomingSignalInfo", "GetOutgoingSignalInfo", "GetAspectRatio",
            "GetMaskingRatio", "GetActiveProfile", "EnumProfileGroups", "CloseLastWindow", "Standby", "PowerOff",
            "EnumProfiles", "ActivateProfile", "KeyPress",
        };

        private sealed record Entry(string Id, string Name, Entry Group, int Number);

        private sealed class Connection
        {
            public TcpClient Client;
            public string Peer;
            public volatile bool Closed;

            public void Send(params string[] lines)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(string.Join("\r\n", lines) + "\r\n");
                lock (this)
                {
                    try
                    {
                        Client.GetStream().Write(bytes, 0, bytes.Length);
                    }
                    catch (Exception)
                    {
                        // A broken connection is noticed and cleaned up by its reader.
                    }
                }
            }

            public void Close()
            {
                Closed = true;
                Client.Close();
            }
        }

        private readonly object sync = new object();
        private readonly List<Connection> connections = new List<Connection>();
        private readonly List<Entry> groups = new List<Entry>();
        private readonly List<Entry> profiles = new List<Entry>();
        private readonly byte[] macBytes;
        private readonly int wakePort;
        /// <summary>
        /// These signal, aspect and masking strings are fixed, so every Get reply repeats them (or
        /// NoSignal in standby). The real Envy reports what it measures from its actual input and
        /// output.
        /// </summary>
        private readonly string incoming = "3840x2160 23.976p 2D 422 10bit HDR10 2020 TV 16:9";
        private readonly string outgoing = "3840x2160 23.976p 2D 422 12bit HDR10 2020 TV";
        private readonly string aspect = "3840:2160 1.778 178 TV";
        private readonly string masking = "3840:1600 2.400 240";
        private TcpListener listener;
        private UdpClient wake;
        private int port;
        private bool disposed;
        private string power = "On";
        private string activeProfile = "";

        public event Action<string> Log;

        public EnvyDevice(int port, string profilesFile, string mac, int wakePort = 9)
        {
            this.port = port;
            this.wakePort = wakePort;
            macBytes = Convert.FromHexString(mac.Replace(":", "").Replace("-", ""));
            if (macBytes.Length != 6)
            {
                throw new ArgumentException("MAC must have 6 bytes, e.g. 00:1A:2B:3C:4D:5E", nameof(mac));
            }
            if (!string.IsNullOrEmpty(profilesFile))
            {
                LoadProfiles(profilesFile);
            }
        }

        public int Port => Locked(() => port);

        public string Power => Locked(() => power);

        public string ActiveProfile => Locked(() => activeProfile);

        public void Start()
        {
            StartTcp();
            try
            {
                // The magic packet is read in software from a UDP socket bound to loopback. On the
                // real device, the network adapter receives Wake-on-LAN from the network.
                var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, wakePort));
                lock (sync)
                {
                    wake = udp;
                }
                new Thread(() => WakeLoop(udp)) { IsBackground = true }.Start();
                Raise("wake listening on 127.0.0.1:" + ((IPEndPoint)udp.Client.LocalEndPoint).Port);
            }
            catch (SocketException e)
            {
                Raise("wake not available on 127.0.0.1:" + wakePort + ": " + e.Message);
            }
        }

        public void Notify(string line)
        {
            Connection[] all;
            lock (sync)
            {
                all = connections.ToArray();
            }
            Array.ForEach(all, c => c.Send(line));
        }

        public void Dispose()
        {
            Connection[] all;
            lock (sync)
            {
                disposed = true;
                listener?.Stop();
                listener = null;
                wake?.Close();
                all = connections.ToArray();
            }
            Array.ForEach(all, c => c.Close());
        }

        private T Locked<T>(Func<T> read)
        {
            lock (sync)
            {
                return read();
            }
        }

        private void Raise(string line)
        {
            if (line != null)
            {
                Log?.Invoke(line);
            }
        }

        private static string Quote(Entry e)
        {
            return e?.Id + " \"" + e?.Name + "\"";
        }

        private void LoadProfiles(string file)
        {
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                {
                    continue;
                }
                int space = line.IndexOfAny(new[] { ' ', '\t' });
                string id = space < 0 ? line : line.Substring(0, space);
                string name = space < 0 ? "" : line.Substring(space + 1).Trim();
                int underscore = id.LastIndexOf('_');
                string digits = id.Substring(underscore + 1);
                bool numbered = underscore > 0 && digits.Length > 0 && char.IsAsciiDigit(digits[0]) && int.TryParse(digits, out int _);
                Entry group = numbered ? groups.Find(g => g.Id == id.Substring(0, underscore)) : null;
                (group != null ? profiles : groups).Add(new Entry(id, name, group, group != null ? int.Parse(digits) : 0));
            }
        }

        private Entry FindGroup(string name)
        {
            return groups.Find(g => g.Id.Equals(name, StringComparison.OrdinalIgnoreCase) || CommandForm(g.Id).Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        private static string CommandForm(string id)
        {
            if (id.Length > CustomPrefix.Length && id.StartsWith(CustomPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return id.Substring(CustomPrefix.Length);
            }
            return id.ToLowerInvariant() switch
            {
                "sourceprofilegroup" => "SOURCE",
                "displayprofilegroup" => "DISPLAY",
                _ => id,
            };
        }

        private void StartTcp()
        {
            // Only loopback clients can connect, because the listener is bound to 127.0.0.1. The
            // real device is reached over the network.
            var l = new TcpListener(IPAddress.Loopback, Port);
            l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            l.Start();
            lock (sync)
            {
                if (disposed)
                {
                    l.Stop();
                    return;
                }
                listener = l;
                port = ((IPEndPoint)l.LocalEndpoint).Port;
            }
            new Thread(() => AcceptLoop(l)) { IsBackground = true }.Start();
            Raise("listening on 127.0.0.1:" + Port);
        }

        private void AcceptLoop(TcpListener l)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = l.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                var conn = new Connection { Client = client, Peer = client.Client.RemoteEndPoint.ToString() };
                lock (conn)
                {
                    bool standby;
                    lock (sync)
                    {
                        if (listener != l)
                        {
                            client.Close();
                            return;
                        }
                        connections.Add(conn);
                        standby = power == "Standby";
                    }
                    Raise("connection open " + conn.Peer);
                    conn.Send("WELCOME to the madVR Envy stand-in");
                    if (standby)
                    {
                        conn.Send("Standby");
                    }
                }
                new Thread(() => ReadLoop(conn)) { IsBackground = true }.Start();
            }
        }

        private void ReadLoop(Connection conn)
        {
            try
            {
                var reader = new StreamReader(conn.Client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null && !conn.Closed)
                {
                    Handle(conn, line.Trim());
                }
            }
            catch (Exception)
            {
                // Closed by us or by the peer.
            }
            lock (sync)
            {
                connections.Remove(conn);
            }
            conn.Client.Close();
            Raise("connection closed " + conn.Peer);
        }

        private void Handle(Connection conn, string line)
        {
            if (line.Length == 0)
            {
                return;
            }
            int space = line.IndexOf(' ');
            string keyword = space < 0 ? line : line.Substring(0, space);
            string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            int known = Array.IndexOf(Commands, keyword);
            string error = known < 0 ? "unknown command " + keyword : null;
            if (known >= 0 && (known >= Commands.Length - 3) != (arg.Length > 0))
            {
                error = arg.Length > 0 ? "unexpected argument" : "missing argument";
            }
            var reply = new List<string> { "OK" };
            string log = known < 0 ? "unknown " + line : null;
            string notify = null;
            Connection[] closing = null;
            lock (sync)
            {
                string noSignal = power == "Standby" ? "NoSignal" : null;
                switch (error == null ? keyword : "")
                {
                    case "GetMacAddress":
                    case "GetIncomingSignalInfo":
                    case "GetOutgoingSignalInfo":
                    case "GetAspectRatio":
                    case "GetMaskingRatio":
                        reply.Add(keyword switch
                        {
                            "GetMacAddress" => "MacAddress " + BitConverter.ToString(macBytes),
                            "GetIncomingSignalInfo" => noSignal ?? "IncomingSignalInfo " + incoming,
                            "GetOutgoingSignalInfo" => noSignal ?? "OutgoingSignalInfo " + outgoing,
                            "GetAspectRatio" => "AspectRatio " + aspect,
                            _ => "MaskingRatio " + masking,
                        });
                        break;
                    case "GetActiveProfile":
                        Entry active = profiles.Find(p => p.Id == activeProfile);
                        error = active == null ? "no active profile" : null;
                        reply.Add("ActiveProfile " + Quote(active));
                        break;
                    case "EnumProfileGroups":
                        groups.ForEach(g => reply.Add("ProfileGroup " + Quote(g)));
                        reply.Add("ProfileGroup.");
                        break;
                    case "EnumProfiles":
                        Entry group = FindGroup(arg);
                        error = group == null ? "unknown group " + arg : null;
                        profiles.FindAll(p => p.Group == group).ForEach(p => reply.Add("Profile " + Quote(p)));
                        reply.Add("Profile.");
                        break;
                    case "ActivateProfile":
                        int dot = arg.LastIndexOf('.');
                        Entry owner = dot < 0 ? null : FindGroup(arg.Substring(0, dot));
                        Entry profile = int.TryParse(arg.Substring(dot + 1), out int n) ? profiles.Find(p => p.Group == owner && p.Number == n) : null;
                        if (profile == null)
                        {
                            error = "unknown profile " + arg;
                            break;
                        }
                        activeProfile = profile.Id;
                        log = "ActivateProfile " + profile.Id;
                        notify = "ActivateProfile " + Quote(profile);
                        break;
                    // KeyPress and CloseLastWindow only log and reply OK here. On the real device,
                    // they act on its on-screen menus.
                    case "KeyPress":
                        log = "KeyPress " + arg;
                        break;
                    case "CloseLastWindow":
                        log = "CloseLastWindow";
                        break;
                    case "Standby":
                        power = log = notify = "Standby";
                        break;
                    case "PowerOff":
                        power = "Off";
                        log = notify = "PowerOff";
                        listener?.Stop();
                        listener = null;
                        closing = connections.ToArray();
                        break;
                }
            }
            conn.Send(error == null ? reply.ToArray() : new[] { "ERROR \"" + error + "\"" });
            Raise(log);
            if (notify != null)
            {
                Notify(notify);
            }
            if (closing != null)
            {
                Array.ForEach(closing, c => c.Close());
            }
        }

        private void WakeLoop(UdpClient udp)
        {
            IPEndPoint from = null;
            while (true)
            {
                byte[] data;
                try
                {
                    data = udp.Receive(ref from);
                }
                catch (Exception)
                {
                    return;
                }
                if (Locked(() => disposed))
                {
                    return; // closing the socket can end a pending receive with an empty datagram
                }
                bool magic = data.Length >= 102;
                for (int i = 0; magic && i < 102; i++)
                {
                    magic = data[i] == (i < 6 ? 0xFF : macBytes[(i - 6) % 6]);
                }
                Raise(magic ? "wake" : "wake ignored");
                bool wasOff;
                lock (sync)
                {
                    if (!magic || power == "On")
                    {
                        continue;
                    }
                    wasOff = power == "Off";
                    power = "On";
                }
                Raise("power On");
                try
                {
                    if (wasOff)
                    {
                        StartTcp();
                    }
                }
                catch (SocketException e)
                {
                    Raise("cannot listen on 127.0.0.1:" + Port + ": " + e.Message);
                }
            }
        }
    }
}
