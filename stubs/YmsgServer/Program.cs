// Stand-in for the YMSG server and its web token service, for trying and testing YMSGPlugin here.
// Start: dotnet run --project stubs/YmsgServer -- alice:secret bob:secret2 [--port 5050] [--http-port 8080]
using System;
using System.Collections.Generic;
using System.Threading;

namespace YMSGPlugin.Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Dictionary<string, string> accounts = new Dictionary<string, string>();
            int port = 5050;
            int httpPort = 8080;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--http-port") httpPort = int.Parse(args[++i]);
                else
                {
                    int colon = args[i].IndexOf(':');
                    accounts[args[i].Substring(0, colon).ToLowerInvariant()] = args[i].Substring(colon + 1);
                }
            }

            using (StubServer server = new StubServer(accounts, port, httpPort, Console.Out))
            {
                server.Start();
                Console.WriteLine("YMSG stand-in on localhost:" + port + ", token service on http://localhost:" + httpPort + ", accounts: " + string.Join(", ", accounts.Keys));
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
