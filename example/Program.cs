/*
 * Feeds each line of the scenario file to one Host that writes to standard output; exit code 2
 * means a wrong argument count, and the host is disposed even when a line throws.
 */
using System;
using System.IO;

namespace EasyPortal.Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <scenario file>");
                return 2;
            }
            using (Host host = new Host(Console.Out))
                foreach (string line in File.ReadLines(args[0])) host.Run(line);
            return 0;
        }
    }
}
