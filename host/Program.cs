// Starts the host: runs the command file given as the argument, or commands from standard input.
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The work folder sits under the current directory and is reused on every start, so
            // saved config carries over between runs.
            var session = new HostSession(Path.Combine(Directory.GetCurrentDirectory(), "work"));
            System.Console.Write(session.World.Describe());
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : System.Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                // Each real command is echoed with "> " before its output. An exception from a
                // command is printed and the loop keeps reading.
                if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) System.Console.WriteLine("> " + line.Trim());
                try { System.Console.Write(session.Run(line)); }
                catch (Exception e) { System.Console.WriteLine("error: " + e); }
            }
            return 0;
        }
    }
}
