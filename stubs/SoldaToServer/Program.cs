// Stand-in for the SoldaTo file server (not the real product): the console program.
// Start: mono SoldaToServer.exe --port N --root DIR  (users and settings: SoldaToServer.json beside it)
using System;
using System.IO;
using System.Threading;

namespace SoldaTo.Stubs.Server
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            string root = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--root") root = args[i + 1];
            }
            if (port == 0 || root == null)
            {
                Console.Error.WriteLine("usage: SoldaToServer.exe --port N --root DIR");
                return 2;
            }
            string settingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ServerSettings.FileName);
            var server = new FileServer(ServerSettings.Load(settingsFile), root, port);
            server.Start();
            Console.WriteLine("SoldaToServer listening on " + server.BaseUrl + ", shares in " + server.RootFolder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
