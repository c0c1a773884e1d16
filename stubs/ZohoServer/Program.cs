// Stand-in for Zoho's servers: dotnet run --project stubs/ZohoServer -- PORT [DATAFILE]
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ZohoServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string file = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data.json");
            var server = new ZohoServer(JObject.Parse(File.ReadAllText(file)), int.Parse(args[0]));
            server.Start();
            Console.WriteLine($"Zoho stand-in listening on {server.Address}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
