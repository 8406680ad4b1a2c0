// The one short example: an application that uses the Voice Elements client library against a telephony server
// (here the stand-in: dotnet run --project stubs/TelephonyServer -- --port 54331 --user U --password P).
//   dotnet run --project example -- tcp://127.0.0.1:54331 U P
using System;

using VoiceElements.Client;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: Example URL USER PASSWORD");
                return 2;
            }
            TelephonyServer telephonyServer = new TelephonyServer(args[0], args[1], args[2]);
            try
            {
                Console.WriteLine("Client version: " + telephonyServer.GetClientVersion());
                Console.WriteLine("Server version: " + telephonyServer.GetServerVersion());
            }
            finally
            {
                telephonyServer.Dispose();
            }
            return 0;
        }
    }
}
