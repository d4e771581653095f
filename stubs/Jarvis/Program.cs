// Starts the stand-in API server (see JarvisServer.cs): JarvisStub.exe PORT USER PASSWORD DATAFILE
using System;
using System.IO;
using System.Threading;

namespace JarvisStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new JarvisServer(int.Parse(args[0]), args[1], args[2], File.ReadAllText(args[3]));
            server.Start();
            Console.WriteLine("Jarvis stand-in on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
