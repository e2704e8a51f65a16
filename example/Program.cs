/*
 * Command-line driver for the update check: it takes the remote path and optional codes from the
 * arguments, calls AutoUpdate.a once, and prints whether an update was started.
 */
using System;
using System.Linq;

namespace Example
{
    static class Program
    {
        // Example.exe REMOTEPATH [CODE ...]
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Example.exe REMOTEPATH [CODE ...]");
                return;
            }

            string CommandLine = "";
            // Codes after the path become the list, and with no codes null is passed.
            var Codice = args.Length > 1 ? args.Skip(1).ToList() : null;

            if (new AutoUpdate.AutoUpdate().a(ref CommandLine, args[0], "", "", "", Codice))
                Console.WriteLine("update started");
            else
                Console.WriteLine("no update");
        }
    }
}
