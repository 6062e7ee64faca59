// The start: does the host's part (the game, the loader) and loads the plug-in.
using System;

namespace Altarex.Valheim.LivingCompanion.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            System.Console.WriteLine("Living Companion example host");
        }
    }
}
