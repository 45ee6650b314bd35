// Stand-in for the desktop music player's remote plug-in, so the client can run and be tested
// without the player. Usage:
//   mono Player.exe [--host 127.0.0.1] [--port 3000] [--discovery-port 5900 (repeatable)]
//                   [--library path/to/library.json] [--parent-pid N]
// Port 0 picks a free port; the bound ports are printed as "listening on host:port" and
// "discovery on host:port". With --parent-pid the stand-in exits when that process is gone.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace PlayerStub
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var host = IPAddress.Loopback;
            int port = 3000;
            var discoveryPorts = new List<int>();
            var libraryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "library.json");
            int parentPid = 0;

            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--host": host = IPAddress.Parse(args[i + 1]); break;
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--discovery-port": discoveryPorts.Add(int.Parse(args[i + 1])); break;
                    case "--library": libraryPath = args[i + 1]; break;
                    case "--parent-pid": parentPid = int.Parse(args[i + 1]); break;
                    default:
                        Console.Error.WriteLine($"unknown option {args[i]}");
                        return 2;
                }
            }
            if (discoveryPorts.Count == 0) discoveryPorts.Add(5900);

            using var server = new PlayerServer(Library.Load(libraryPath), host, port, discoveryPorts.ToArray());
            server.Start();
            Console.WriteLine($"listening on {host}:{server.Port}");
            foreach (var p in server.BoundDiscoveryPorts) Console.WriteLine($"discovery on {host}:{p}");

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            while (!stop.Wait(1000))
            {
                if (parentPid != 0 && !IsAlive(parentPid)) break;
            }
            return 0;
        }

        private static bool IsAlive(int pid)
        {
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
