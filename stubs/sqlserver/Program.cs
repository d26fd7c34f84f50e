// Starts the SQL Server stand-in (TdsServer) and serves until the process is stopped.
using System;

namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>
        /// Arguments: port, user, password.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 3 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: sqlserver PORT USER PASSWORD");
                return 2;
            }

            using (TdsServer server = new TdsServer(port, args[1], args[2]))
            {
                server.Start();
                Console.WriteLine("listening on 127.0.0.1," + server.Port);
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }

            return 0;
        }
    }
}
