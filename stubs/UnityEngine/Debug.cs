// Stand-in for the Unity engine: UnityEngine.Debug, printing to the console.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => System.Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception e) => System.Console.Error.WriteLine(e);
    }
}
