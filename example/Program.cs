/*
 * Entry point: reads the mode and an optional --data folder from the command line, starts a Host,
 * then feeds it standard input one line at a time, printing each non-empty reply, until quit or
 * end of input.
 */
using System;
using System.IO;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Example desktop|bluetooth|mobile [--data DIR]");
            // Exit code 2 means a usage or mode error; a normal end returns 0.
            return 2;
        }
        string dataDir = null;
        for (int i = 1; i < args.Length; i++)
        {
            // --data with no value after it is ignored, as are other unknown words.
            if (args[i] == "--data" && i + 1 < args.Length)
            {
                dataDir = Path.GetFullPath(args[++i]);
            }
        }

        Host host;
        try
        {
            host = Host.Start(args[0], dataDir);
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            return 2;
        }

        string line;
        while (!host.HasQuit && (line = Console.ReadLine()) != null)
        {
            string output = host.Execute(line);
            if (output.Length > 0)
            {
                Console.WriteLine(output);
            }
        }
        return 0;
    }
}
