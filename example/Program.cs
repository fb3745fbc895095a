using System;
using System.IO;

namespace ParryBosses.Example
{
    /// <summary>
    /// The start: loads the plug-in with BepInEx's root at ./BepInEx, then runs the commands read
    /// from standard input, one a line (see README.md).
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var host = new Host();
            host.Load(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) Console.WriteLine("> " + line.Trim());
                try
                {
                    host.Run(line);
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
        }
    }
}
