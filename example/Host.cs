using System;
using System.Reflection;

namespace Host
{
    /// <summary>
    /// Stand-in for the CAD host: loads the plug-in named by the one argument and calls
    /// Subassembly.Swale as the host would. Nothing is caught, so a failing call ends the run.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Type type = Assembly.LoadFrom(args[0]).GetType("Subassembly.Swale", true);
            object swale = Activator.CreateInstance(type);
            foreach (string name in new string[] { "Draw", "GetLogicalNames", "GetInputParameters", "GetOutputParameters" })
                type.GetMethod(name).Invoke(swale, null);
        }
    }
}
