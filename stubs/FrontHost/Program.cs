// Stand-in for the point-of-sale host program: its console. The first argument is the host's data
// directory; commands are read one per line.
using System;
using System.IO;

namespace FrontHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var dataDirectory = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
            Directory.CreateDirectory(dataDirectory);
            using var host = new Host(dataDirectory, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "menu.json"));
            host.Start();
            Console.WriteLine($"Host ready, data in {dataDirectory}. Type a command (help lists them).");
            string line;
            while ((line = Console.ReadLine()) != null && host.Execute(line))
            {
            }
        }
    }
}
