// Stand-in for the trading site: mono TradeSite.exe <prefix> <data folder> [client version]
using System;
using System.Threading;

namespace TradeSite
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: mono TradeSite.exe <prefix, e.g. http://127.0.0.1:5080/> <data folder> [client version]");
                return 2;
            }

            var server = new TradeSiteServer(args[0], args[1], args.Length > 2 ? args[2] : "1.0.0.0");
            server.Start();
            Console.WriteLine("Trading site stand-in listening on {0}, data from {1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
