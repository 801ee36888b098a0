// Stand-in for the game's server, console entry: dotnet run --project stubs/GameServer -- --port 19000
using System;
using System.Threading;

namespace GameServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 19000;
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--port") port = int.Parse(args[i + 1]);

            var server = new Server(port);
            server.Start();
            Console.WriteLine("GameServer stand-in listening on 127.0.0.1:" + server.Port + " (Ctrl+C to stop)");
            var done = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            done.Wait();
            server.Stop();
        }
    }
}
