// Stand-in for AutoUpdate.exe, the updater that the update server hands out (another program, not rebuilt here):
// it writes the arguments it was started with to AutoUpdate.log beside itself, and prints them.
using System;
using System.IO;

namespace Updater
{
    static class Program
    {
        static void Main(string[] args)
        {
            string strArgs = String.Join(" ", args);
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoUpdate.log"), strArgs);
            Console.WriteLine(strArgs);
        }
    }
}
