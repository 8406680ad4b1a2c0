/*
 * Sends and receives faxes through a FaxResource taken from a channel dialed on the StandInServer.
 * Tif writes blank TIFFs with a given number of pages into a temporary directory, and the tests
 * check the page counts, the status events and the received bytes. Each test class instance owns
 * its directory, which Dispose removes after the base class closes the client and server.
 */
using System.Collections.Generic;
using System.IO;
using BitMiracle.LibTiff.Classic;
using VoiceElements.Client;
using Xunit;

namespace VoiceElements.Tests
{
    public class FaxTests : ServerTest
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own directory.
        /// </summary>
        readonly string m_Dir = Directory.CreateTempSubdirectory("vefax").FullName;

        public override void Dispose()
        {
            base.Dispose();
            Directory.Delete(m_Dir, true);
        }

        string P(string name) { return Path.Combine(m_Dir, name); }

        // A TIFF of blank 8 x 1 pages
        string Tif(string name, int pages)
        {
            // Each pass writes one scanline and then one directory, and each directory becomes one
            // page of the file.
            using (Tiff t = Tiff.Open(P(name), "w"))
            {
                for (int i = 0; i < pages; i++)
                {
                    t.SetField(TiffTag.IMAGEWIDTH, 8);
                    t.SetField(TiffTag.IMAGELENGTH, 1);
                    t.SetField(TiffTag.BITSPERSAMPLE, 1);
                    t.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISWHITE);
                    t.WriteScanline(new byte[1], 0);
                    t.WriteDirectory();
                }
            }
            return P(name);
        }

        /// <summary>
        /// The fax resource is taken from a channel that is already on a dialed call.
        /// </summary>
        FaxResource FaxOnACall()
        {
            ChannelResource channel = Client.GetChannel();
            channel.Dial("5551234");
            return channel.GetFaxResource();
        }

        [Fact]
        public void SendsAMultiPageTifAndReportsItsPages()
        {
            FaxResource fax = FaxOnACall();
            List<int> pages = new List<int>();
            // One status event is raised per page sent, and it carries the running count, so a
            // three-page file yields 1, 2, 3.
            fax.FaxStatus += (s, e) => pages.Add(e.PagesTransferred);
            fax.EnableFaxStatusEvents = true;
            fax.HeaderText = "From the tests";

            Assert.Equal(FaxResult.Normal, fax.Send(Tif("three.tif", 3)));
            Assert.Equal(3, fax.PageCount);
            Assert.Equal(new[] { 1, 2, 3 }, pages);
            Assert.Equal("5551234", fax.CalledSubscriberId);
        }

        [Fact]
        public void CountsTheCoverPageAndEachFileAndStopsAtOneThatIsNoTif()
        {
            FaxResource fax = FaxOnACall();
            fax.CoverPage = Tif("cover.tif", 1);
            Assert.Equal(FaxResult.Normal, fax.Send(new[] { Tif("a.tif", 2), Tif("b.tif", 3) }));
            // The cover page is counted too: 1 + 2 + 3 = 6 pages.
            Assert.Equal(6, fax.PageCount);

            File.WriteAllText(P("note.txt"), "not a fax");
            Assert.Equal(FaxResult.BadTiff, fax.Send(new[] { P("note.txt"), P("a.tif") }));
            // Sending stops at the first file that is not a TIFF and returns BadTiff. Only the
            // cover page was counted, and a.tif after it is not sent.
            Assert.Equal(1, fax.PageCount);
        }

        [Fact]
        public void AReceivedFaxLandsInTheClientsFile()
        {
            FaxResource fax = FaxOnACall();
            byte[] sent = File.ReadAllBytes(Tif("sent.tif", 2));
            // The server delivers these bytes as an incoming fax on the channel's device, and
            // Receive writes them unchanged to the client's file.
            Server.IncomingFax(fax.ChannelResource.DeviceName, sent);

            Assert.Equal(FaxResult.Normal, fax.Receive(P("received.tif")));
            Assert.Equal(2, fax.PageCount);
            Assert.Equal(sent, File.ReadAllBytes(P("received.tif")));
        }
    }
}
