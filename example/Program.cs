using System;

namespace CloudDataRecovery.Shared.Example
{
    /// <summary>Prints, for each prefix on the command line, the program's name and whether it uses a local DB.</summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            foreach (var prefix in args)
                Console.WriteLine($"{prefix}: {GarverioDbChecker.GetSoftwareNameForPrefix(prefix)}, local DB: {GarverioDbChecker.IsDbLocalhostForPrefix(prefix)}");
        }
    }
}
