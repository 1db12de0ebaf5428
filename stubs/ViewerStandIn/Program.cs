// Stand-in for the external viewer program (the desktop viewer that imports a project folder).
// Started with the folder to import as its only argument, it appends the folder to
// opened-folders.txt beside its executable and then stays running until it is closed.
using System;
using System.IO;
using System.Threading;

namespace ViewerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: ViewerStandIn <project folder>");
                return 2;
            }

            var record = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "opened-folders.txt");
            File.AppendAllText(record, args[0] + Environment.NewLine);

            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
