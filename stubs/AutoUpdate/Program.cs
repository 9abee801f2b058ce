// Stand-in for the updater program: waits for the client that started it to exit, then says that
// it has no update to install.
using System;
using System.Diagnostics;
using System.Linq;

namespace AutoUpdate
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var parentArgument = args.FirstOrDefault(a => a.StartsWith("ParentProcessID="));
            int parentID;
            if (parentArgument != null && int.TryParse(parentArgument.Substring("ParentProcessID=".Length), out parentID))
            {
                try
                {
                    Process.GetProcessById(parentID).WaitForExit();
                }
                catch (ArgumentException)
                {
                    // The client has already exited.
                }
            }

            Console.WriteLine("AutoUpdate stand-in: there is no update to install.");
            return 0;
        }
    }
}
