/*
 * Stand-in for the madVR Envy video processor (the real device cannot be had here).
 * This file is the console entry: EnvyDevice [port] [profiles-file] [mac] [wake-port].
 * It prints the device's log lines and sends each line typed on standard input to
 * every connection; it ends on end of input or Ctrl+C.
 */
using System;
using System.Threading;

namespace EnvyStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 44077;
            int wakePort = args.Length > 3 ? int.Parse(args[3]) : 9;
            string file = args.Length > 1 && args[1] != "-" ? args[1] : null;
            string mac = args.Length > 2 ? args[2] : "00:1A:2B:3C:4D:5E";
            using var device = new EnvyDevice(port, file, mac, wakePort);
            device.Log += line => Console.WriteLine(line);
            using var done = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                done.Set();
            };
            device.Start();
            var input = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    device.Notify(line);
                }
                done.Set();
            });
            input.IsBackground = true;
            input.Start();
            done.Wait();
        }
    }
}
