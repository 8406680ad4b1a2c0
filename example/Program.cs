// The one short example: an application that uses the Voice Elements client library against a telephony server
// (here the stand-in: dotnet run --project stubs/TelephonyServer -- --port 54331 --user U --password P).
//   dotnet run --project example -- tcp://127.0.0.1:54331 U P
// While it waits for digits, type "digits Sip-1 12#" at the stand-in's console.
using System;
using System.IO;

using VoiceElements.Client;
using VoiceElements.Common;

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

                // An outbound call: dial, play a prompt, collect digits, hang up.
                ChannelResource channel = telephonyServer.GetChannel();
                channel.OriginatingPhoneNumber = "5550100";
                Console.WriteLine("Dialing on {0}: {1}", channel.DeviceName, channel.Dial("5551234"));
                Console.WriteLine("Call from {0} to {1}, started {2:u}", channel.Ani, channel.Dnis, channel.CallStart);
                string prompt = Path.Combine(Path.GetTempPath(), "example-prompt.wav");
                File.WriteAllBytes(prompt, Silence(8000));
                Console.WriteLine("Play: " + channel.VoiceResource.Play(prompt));
                Console.WriteLine("Waiting 10 s for digits ending in # ...");
                TerminationCode terminationCode = channel.VoiceResource.GetDigits(4, 10, "#", 5, false);
                Console.WriteLine("GetDigits: {0} \"{1}\"", terminationCode, channel.VoiceResource.DigitBuffer);
                channel.Disconnect();
                channel.Dispose();

                // The outbound dialer: queue a call; the dialer gets a channel, dials and hands it to OnDialComplete.
                ExampleDialer dialer = new ExampleDialer("5551235");
                telephonyServer.QueueCall(dialer);
                dialer.Completed.WaitOne(30000);
                telephonyServer.StopDialer();
            }
            finally
            {
                telephonyServer.Dispose();
            }
            return 0;
        }

        class ExampleDialer : Dialer
        {
            public readonly System.Threading.ManualResetEvent Completed = new System.Threading.ManualResetEvent(false);

            public ExampleDialer(string phoneNumber) : base(phoneNumber, "5550100")
            {
            }

            public override void OnDialStart()
            {
                Console.WriteLine("Dialer: dialing {0} on {1}", PhoneNumber, DeviceName);
            }

            public override bool OnDialComplete(ChannelResource channelResource)
            {
                Console.WriteLine("Dialer: {0} {1}, {2}", PhoneNumber, DialResult, channelResource == null ? "no channel" : "connected on " + channelResource.DeviceName);
                Completed.Set();
                return channelResource != null;
            }
        }

        // A PCM wave file (8 kHz, 16 bit, mono) of silence.
        static byte[] Silence(int samples)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write("RIFF".ToCharArray()); bw.Write(36 + samples * 2); bw.Write("WAVEfmt ".ToCharArray());
            bw.Write(16); bw.Write((short)1); bw.Write((short)1); bw.Write(8000); bw.Write(16000); bw.Write((short)2); bw.Write((short)16);
            bw.Write("data".ToCharArray()); bw.Write(samples * 2); bw.Write(new byte[samples * 2]);
            return ms.ToArray();
        }
    }
}
