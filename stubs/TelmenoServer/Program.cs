// Stand-in for the servers the app talks to (see TelmenoServer): started from the command line.
using System;
using System.Threading;

namespace TelmenoServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: TelmenoServer <port> <folder> <session token> <client secret> [zip delay ms]");
                return 2;
            }

            using var server = new TelmenoServer(int.Parse(args[0]), args[1], args[2], args[3]);
            server.ZipDelayMs = args.Length > 4 ? int.Parse(args[4]) : 0;
            server.RequestServed += Console.WriteLine;
            Console.WriteLine($"serving {args[1]} on http://localhost:{args[0]}/ (Ctrl+C stops)");

            var stopped = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };
            stopped.Wait();
            return 0;
        }
    }
}
