// Stand-in for the host CAD program: it loads a subassembly library, creates the subassembly
// class by its full name and makes the host's four calls to it, in the order the host makes them.
using System;
using System.Reflection;

namespace Host
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                Type subassemblyType = Assembly.LoadFrom(args[0]).GetType(args[1], true);
                object subassembly = Activator.CreateInstance(subassemblyType, true);
                foreach (string call in new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
                    subassemblyType.GetMethod(call).Invoke(subassembly, null);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return 1;
            }
        }
    }
}
