using System;

namespace SnapMart.Example
{
    /// <summary>
    /// A caller of Back end: prints the servers and the databases of the metadata database as CSV
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example.exe CONNECTION_STRING");
                return 1;
            }
            MetadataController controller = new MetadataController(args[0]);
            Console.Write(controller.ConvertToCSV(controller.GetServers()));
            Console.WriteLine();
            Console.Write(controller.ConvertToCSV(controller.GetDatabases()));
            return 0;
        }
    }
}
