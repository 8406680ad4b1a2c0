/*
 * Runs the client's file, media and settings calls against a StandInServer. It checks server
 * facts, cache modes, wave editing, image conversion, text to speech, audio trimming, and the
 * refusal of bad arguments or failing external programs. CacheMode decides where work happens:
 * NameOnly hands the server file names, and DataOnly makes it use the client's file data. The
 * Wave, Vap, Bytes and Data helpers come from WaveUtilityTests; AssertPages reads back TIFF output
 * page by page.
 */
using System;
using System.IO;
using System.Linq;
using BitMiracle.LibTiff.Classic;
using VoiceElements.Client;
using VoiceElements.Common;
using VoiceElements.Interface;
using Xunit;
using static VoiceElements.Tests.WaveUtilityTests;

namespace VoiceElements.Tests
{
    public class ServerFileTests : ServerTest
    {
        readonly string m_Dir = Directory.CreateTempSubdirectory("vefiles").FullName;

        public override void Dispose() { base.Dispose(); Directory.Delete(m_Dir, true); }

        string P(string name) { return Path.Combine(m_Dir, name); }

        /// <summary>
        /// For each page, in order, this checks the compression and the (width, height) pair, and
        /// it checks that the file has exactly as many pages as expected.
        /// </summary>
        static void AssertPages(string file, Compression compression, params (int w, int h)[] pages)
        {
            using (Tiff t = Tiff.Open(file, "r"))
            {
                Assert.Equal(pages.Length, t.NumberOfDirectories());
                for (short i = 0; i < pages.Length; i++)
                {
                    t.SetDirectory(i);
                    Assert.Equal(compression, (Compression)t.GetField(TiffTag.COMPRESSION)[0].ToInt());
                    Assert.Equal(pages[i], (t.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(), t.GetField(TiffTag.IMAGELENGTH)[0].ToInt()));
                }
            }
        }

        [Fact]
        public void ServerFactsAndSettingsComeFromTheStandInsState()
        {
            // Adding 3 analog channels brings the analog count to 5, so the server started with 2.
            Server.AddChannels("Analog", 3);
            ServerInfo info = Client.GetServerInfo();
            Assert.Equal((5, 4, 2, 2, 2), (info.AnalogChannelCount, info.SipChannelCount, info.T1ChannelCount, info.DigitalChannelCount, info.MsiChannelCount));
            // The server reports 4 more voice resources than it has channels.
            Assert.Equal(Server.Channels.Length + 4, info.VoiceResourceCount);
            Assert.Contains("en-us", Client.Voices);

            Client.SetPingTimeoutInterval(60000);
            Client.SetSingleClientMode();
            Client.AutoAssignVoiceResources = false;
            Client.CacheName = "prompts";
            Client.CacheMode = CacheMode.NameOnly;
            // The server's record of this client shows each setting arrived, so the tuple compares
            // server-side state, not the client's properties.
            VoiceElements.StandIn.Client state = Server.Clients.Single();
            Assert.Equal((60000, true, false, "prompts", CacheMode.NameOnly), (state.PingTimeoutInterval, state.SingleClientMode, state.AutoAssignVoiceResources, state.CacheName, state.CacheMode));

            // in DataOnly mode a played file is cached by name, size and date
            Client.CacheMode = CacheMode.DataOnly;
            string file = P("hello.wav");
            File.WriteAllBytes(file, Wave(Bytes(200, 0)));
            // The file is not cached until it has been played once in DataOnly mode.
            Assert.False(Client.IsFileCached(file));
            Assert.Equal(TerminationCode.EndOfData, Client.GetVoiceResource().Play(file));
            Assert.True(Client.IsFileCached(file));
            File.AppendAllText(file, "changed");
            // Appending text changes the file's size, so the cached entry no longer matches and
            // the file counts as not cached.
            Assert.False(Client.IsFileCached(file));
        }

        [Fact]
        public void WaveCommandsRunOnTheServerInNameOnlyMode()
        {
            Client.CacheMode = CacheMode.NameOnly;
            string a = P("a.wav"), b = P("b.wav"), c = P("c.wav"), vap = P("p.vap");
            File.WriteAllBytes(a, Wave(Bytes(100, 0)));
            File.WriteAllBytes(b, Wave(Bytes(60, 100)));
            File.WriteAllBytes(vap, Vap(Bytes(10, 1), Bytes(20, 2)));

            Client.WaveAppend(a, b);
            // Index 1 appends the Vap's second segment, and "0,1" then appends both segments in
            // order, which gives the expected sequence a, b, 1, 0, 1.
            Client.WaveAppendFromVap(a, vap, new[] { 1 });
            Client.WaveAppendFromVap(a, vap, "0,1");
            byte[] expected = Bytes(100, 0).Concat(Bytes(60, 100)).Concat(Bytes(20, 2)).Concat(Bytes(10, 1)).Concat(Bytes(20, 2)).ToArray();
            Assert.Equal(expected, Data(a));

            Client.WaveConcat(new[] { a, b }, c);
            // WaveConcat joins a, which already holds the appended data, and b into c.
            Assert.Equal(expected.Concat(Bytes(60, 100)).ToArray(), Data(c));
            Client.WaveWriteComment(c, "written on the server");
            Assert.Equal("written on the server", Client.WaveGetComment(c));
        }

        [Fact]
        public void ImagesAreConvertedOnTheServer()
        {
            Client.CacheMode = CacheMode.NameOnly;
            using (Tiff t = Tiff.Open(P("in.tif"), "w"))
            {
                // The two pages use different compression and photometric settings, and TifToTif
                // turns both into CCITT G4 while keeping each page's size.
                TifConverterTests.Page(t, 64, 40, Compression.CCITTFAX3, Photometric.MINISWHITE);
                TifConverterTests.Page(t, 48, 32, Compression.CCITTFAX4, Photometric.MINISBLACK);
            }
            Client.TifToTif(P("in.tif"), P("g4.tif"));
            AssertPages(P("g4.tif"), Compression.CCITTFAX4, (64, 40), (48, 32));

            TifConverterTests.RedJpeg(P("in.jpg"));
            Client.JpgToTif(P("in.jpg"), P("jpg.tif"));
            // The JPEG comes back as one uncompressed page of 40 x 24.
            AssertPages(P("jpg.tif"), Compression.NONE, (40, 24));

            using (Tiff t = Tiff.Open(P("page.tif"), "w")) TifConverterTests.Page(t, 1728, 40, Compression.CCITTFAX4, Photometric.MINISWHITE);
            Client.TifToPdf(P("page.tif"), P("page.pdf"));
            Assert.StartsWith("%PDF-", File.ReadAllText(P("page.pdf")));

            // Ghostscript renders the PDF pulled from the client at fax resolution: 204 x 98 dpi rows become 196 dpi ones
            Client.CacheMode = CacheMode.DataOnly;
            // DataOnly makes the server pull the PDF's data from the client.
            Client.PdfToTif(P("page.pdf"), P("back.tif"));
            AssertPages(P("back.tif"), Compression.CCITTFAX4, (1728, 80));
        }

        [Fact]
        public void TextToSpeechLandsOnTheClientAsAWaveThatGrowsWithTheText()
        {
            Client.TtsToFile("Hello.", P("short.wav"));
            Client.TtsToFile("Hello. This sentence is a good deal longer than the first one.", P("long.wav"), "en-us");

            int shortLength = Data(P("short.wav")).Length, longLength = Data(P("long.wav")).Length;
            // A text over ten times as long must give a wave more than twice as long, which shows
            // the speech grows with the text.
            Assert.True(shortLength > 0 && longLength > 2 * shortLength, shortLength + " " + longLength);
            WaveUtility.Concat(new[] { P("short.wav"), P("long.wav") }, P("both.wav"));
            // The local WaveUtility.Concat yields data exactly as long as the two inputs together.
            Assert.Equal(shortLength + longLength, Data(P("both.wav")).Length);
        }

        [Fact]
        public void TrimAudioCutsLeadingAndTrailingSilence()
        {
            // 8 kHz 16 bit: hiss at -64 dBFS with a 20 ms click at 0.3 s, a 0.5 s tone at -12 dBFS from 1 s, then hiss to 2.5 s
            short[] samples = new short[20000];
            for (int i = 0; i < samples.Length; i++) samples[i] = (short)(i % 2 == 0 ? 20 : -20);
            for (int i = 2400; i < 2560; i++) samples[i] = 8000;
            for (int i = 8000; i < 12000; i++) samples[i] = (short)(i % 16 < 8 ? 8000 : -8000);
            byte[] data = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, data, 0, data.Length);
            File.WriteAllBytes(P("in.wav"), Wave(data));

            // The arguments are a -30 dB threshold, a 50 ms debounce, 100 ms kept before the sound
            // and 200 ms kept after it. The 160-sample click lasts 20 ms, so it is ignored.
            Client.TrimAudio(P("in.wav"), P("out.wav"), -30f, 50, 100, 200);

            // the click is shorter than the debouncer: 100 ms lead-in, the tone, 200 ms trail-out
            Assert.Equal(data.Skip(7200 * 2).Take(6400 * 2).ToArray(), Data(P("out.wav")));
        }

        [Fact]
        public void PingTimeoutIntervalOutOfRangeIsRefused()
        {
            int before = Server.Clients.Single().PingTimeoutInterval;
            // 4999 and 180001 are both refused, and the server's value is left unchanged, so only
            // values from 5000 to 180000 can pass.
            Assert.Throws<ElementsException>(() => Client.SetPingTimeoutInterval(4999));
            Assert.Throws<ElementsException>(() => Client.SetPingTimeoutInterval(180001));
            Assert.Equal(before, Server.Clients.Single().PingTimeoutInterval);
        }

        [Fact]
        public void IsFileCachedIsRefusedWithCacheModeNone()
        {
            Client.CacheMode = CacheMode.None;
            // The cache can't be queried when CacheMode is None.
            Assert.Throws<ElementsException>(() => Client.IsFileCached(P("any.wav")));
        }

        [Fact]
        public void WaveAndConversionCallsRefuseNullNames()
        {
            string f = P("x");
            Action[] calls =
            {
                () => Client.WaveAppend(null, f), () => Client.WaveAppend(f, null), () => Client.WaveAppendFromVap(null, f, new[] { 0 }),
                () => Client.WaveAppendFromVap(f, null, "0"), () => Client.WaveConcat(null, f), () => Client.WaveConcat(new[] { f, null }, f),
                () => Client.WaveConcat(new[] { f }, null), () => Client.WaveGetComment(null), () => Client.WaveWriteComment(null, "c"),
                () => Client.TifToTif(null, f), () => Client.JpgToTif(f, null), () => Client.TifToPdf(null, f), () => Client.PdfToTif(f, null),
                () => Client.TtsToFile(null, f), () => Client.TtsToFile("hi", null, "en-us"), () => Client.TrimAudio(f, null, -30f, 50, 0, 0),
            };
            // Every call must throw ElementsException, including a null inside a name array and a
            // null output name.
            foreach (Action call in calls) Assert.Throws<ElementsException>(call);
        }

        [Fact]
        public void FailuresOfTheProgramsTheWorkIsHandedToAreRefusedNamingThem()
        {
            File.WriteAllText(P("bad.pdf"), "not a pdf");
            // The error message names the external program that failed, gs or espeak-ng, and no
            // output file is left behind.
            Assert.StartsWith("gs failed", Assert.Throws<ElementsException>(() => Client.PdfToTif(P("bad.pdf"), P("bad.tif"))).Message);
            Assert.StartsWith("espeak-ng failed", Assert.Throws<ElementsException>(() => Client.TtsToFile("hi", P("x.wav"), "nosuchvoice")).Message);
            Assert.False(File.Exists(P("bad.tif")));
            // A SIP channel count of 4 can still be read, so the failures did not end the
            // connection.
            Assert.Equal(4, Client.GetServerInfo().SipChannelCount);   // the link stays up
        }
    }
}
