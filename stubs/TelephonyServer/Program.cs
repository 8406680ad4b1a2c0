// Console host of the stand-in telephony server (see StandInServer.cs).
//   dotnet run --project stubs/TelephonyServer -- --port 54331 --user U --password P
// Port 0 picks a free port.  Typed commands play the far end; an empty line or "help" lists them.
using System;

namespace VoiceElements.StandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 54331;
            string user = "U";
            string password = "P";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--user": user = args[i + 1]; break;
                    case "--password": password = args[i + 1]; break;
                    default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
                }
            }
            using (StandInServer server = new StandInServer(port, user, password))
            {
                server.Logged += Console.WriteLine;
                Console.WriteLine("Stand-in telephony server listening on " + server.Url + " (user " + user + ").");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    try
                    {
                        server.RunCommand(line);
                    }
                    catch (Exception exp)
                    {
                        Console.WriteLine("Error: " + exp.Message);
                    }
                }
            }
            return 0;
        }
    }
}
