// Stand-in for an Android device: runs the app and reads the device's commands from stdin (see AndroidDevice).
using System;
using System.IO;

namespace AndroidHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var storage = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "xwc-device");
            var device = new AndroidDevice(storage, Console.WriteLine);
            device.Launch();

            string line;
            while ((line = Console.ReadLine()) != null && device.Execute(line))
            {
            }

            // the bridge's queue runs on a foreground thread
            Environment.Exit(0);
        }
    }
}
