// Starts the stand-in for the Renlelix API on 127.0.0.1: dotnet run --project stubs/RenlelixServer -- PORT
using System;
using System.IO;

namespace RenlelixServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            string data = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data.json");
            using (var server = new Server(data, port))
            {
                server.Start();
                Console.WriteLine("Renlelix stand-in listening on {0}", server.Endpoint);
                // Runs until the process is stopped.
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
