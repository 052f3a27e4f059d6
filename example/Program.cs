using System;
using System.IO;

namespace CamoNetExample
{
    /// <summary>Starts the host on the repository and reads commands from standard input, one a line.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            var host = new KspHost(KspHost.FindRepoRoot(Directory.GetCurrentDirectory()), Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                host.Execute(line);
            }
            return 0;
        }
    }
}
