// Stand-in for the game's cloud server, not the real one. Usage: TowerTime.CloudServer --port 8787
using System;

namespace TowerTime.Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 8787;
            int i = Array.IndexOf(args, "--port");
            if (i >= 0 && i + 1 < args.Length) port = int.Parse(args[i + 1]);
            var server = new CloudServer();
            server.Start(port);
            Console.WriteLine("TowerTime stand-in cloud server listening on " + server.Url);
            server.WaitForShutdown();
        }
    }
}
