using System;

namespace CityTradeNetwork.Example
{
    /// <summary>Starts the game stand-in with the module and answers one command per input line (see "help").</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = new Host(withLibraries: Array.IndexOf(args, "--no-libraries") < 0);
            Console.WriteLine(host.Start());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                Console.WriteLine(host.Run(line));
            }
            host.Stop();
            TaleWorlds.MountAndBlade.Module.Unload();
            return 0;
        }
    }
}
