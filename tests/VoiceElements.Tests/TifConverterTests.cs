/*
 * Checks TifConverter's TIFF to G4 TIFF, JPEG to TIFF and TIFF to PDF conversions by building
 * inputs with LibTiff and LibJpeg and reading the outputs back. Each test gets its own temporary
 * directory, because xUnit creates a new instance for every test and calls Dispose afterwards,
 * which deletes the directory recursively. Page writes one page with a black left quarter, so the
 * outputs can be checked by sampling a black and a white pixel. Pixels reads a page as RGBA with
 * row 0 first, so a pixel's index is y * width + x. The PDF test also parses the xref table to
 * confirm each object sits at its listed byte offset.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BitMiracle.LibJpeg.Classic;
using BitMiracle.LibTiff.Classic;
using VoiceElements.Common;
using Xunit;

namespace VoiceElements.Tests
{
    public class TifConverterTests : IDisposable
    {
        readonly string m_Dir = Directory.CreateTempSubdirectory("vetif").FullName;

        public void Dispose() { Directory.Delete(m_Dir, true); }

        string P(string name) { return Path.Combine(m_Dir, name); }

        // One page at 204 x 98 dpi, in two strips, whose left quarter is black
        internal static void Page(Tiff t, int width, int height, Compression compression, Photometric photometric)
        {
            // JPEG and uncompressed pages hold 8-bit gray samples; fax pages hold 1-bit samples.
            bool gray = compression == Compression.JPEG || compression == Compression.NONE;
            t.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
            t.SetField(TiffTag.IMAGEWIDTH, width);
            t.SetField(TiffTag.IMAGELENGTH, height);
            t.SetField(TiffTag.BITSPERSAMPLE, gray ? 8 : 1);
            t.SetField(TiffTag.SAMPLESPERPIXEL, 1);
            t.SetField(TiffTag.COMPRESSION, compression);
            t.SetField(TiffTag.PHOTOMETRIC, photometric);
            // Half the height per strip gives exactly two strips, for example 20 rows each for a
            // 40-row page; the PDF test counts on those two strips.
            t.SetField(TiffTag.ROWSPERSTRIP, height / 2);
            t.SetField(TiffTag.XRESOLUTION, 204f);
            t.SetField(TiffTag.YRESOLUTION, 98f);
            t.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
            // A 1-bit row packs eight pixels per byte, rounding up, so width 40 takes 5 bytes; a
            // gray row takes one byte per pixel.
            byte[] line = new byte[gray ? width : (width + 7) / 8];
            for (int x = 0; x < width; x++)
            {
                // The left quarter is black: for width 64 that is x from 0 to 15. In 1-bit rows, a
                // set bit (most significant bit first) means black under MINISWHITE and white
                // under MINISBLACK, so a bit is set when blackness matches MINISWHITE.
                bool black = x < width / 4;
                if (gray) line[x] = black ? (byte)0 : (byte)255;
                else if (black == (photometric == Photometric.MINISWHITE)) line[x / 8] |= (byte)(0x80 >> (x % 8));
            }
            // Every row is the same line, so each row has the same black quarter.
            for (int y = 0; y < height; y++) t.WriteScanline(line, y);
            // Closing the directory ends this page, so the next call starts a new one.
            t.WriteDirectory();
        }

        static int[] Pixels(Tiff t, int width, int height)
        {
            int[] raster = new int[width * height];
            Assert.True(t.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT));
            return raster;
        }

        /// <summary>
        /// The three pages differ in size, compression and photometric, so the test shows that each
        /// page is converted separately.
        /// </summary>
        [Fact]
        public void TifToTifMakesG4PagesOfTheSameSize()
        {
            (int w, int h, Compression c, Photometric p)[] pages =
                { (64, 40, Compression.CCITTFAX3, Photometric.MINISWHITE), (48, 32, Compression.JPEG, Photometric.MINISBLACK), (40, 24, Compression.CCITTFAX4, Photometric.MINISBLACK) };
            using (Tiff t = Tiff.Open(P("in.tif"), "w"))
                foreach (var page in pages) Page(t, page.w, page.h, page.c, page.p);

            TifConverter.TifToTif(P("in.tif"), P("out.tif"));

            using (Tiff t = Tiff.Open(P("out.tif"), "r"))
            {
                Assert.Equal(pages.Length, t.NumberOfDirectories());
                for (short i = 0; i < pages.Length; i++)
                {
                    t.SetDirectory(i);
                    int w = pages[i].w, h = pages[i].h;
                    // Every output page is G4, whatever the input compression was.
                    Assert.Equal(Compression.CCITTFAX4, (Compression)t.GetField(TiffTag.COMPRESSION)[0].ToInt());
                    Assert.Equal(w, t.GetField(TiffTag.IMAGEWIDTH)[0].ToInt());
                    Assert.Equal(h, t.GetField(TiffTag.IMAGELENGTH)[0].ToInt());
                    Assert.Equal(98f, t.GetField(TiffTag.YRESOLUTION)[0].ToFloat());
                    int[] px = Pixels(t, w, h);
                    // The first pixel of the last row is black (red 0), and the last pixel of the
                    // first row is white (red 255).
                    Assert.Equal(0, Tiff.GetR(px[w * (h - 1)]));
                    Assert.Equal(255, Tiff.GetR(px[w - 1]));
                }
            }
        }

        // A red 40 x 24 JPEG
        internal static void RedJpeg(string file)
        {
            using (FileStream fs = File.Create(file))
            {
                jpeg_compress_struct jpeg = new jpeg_compress_struct(new jpeg_error_mgr());
                jpeg.jpeg_stdio_dest(fs);
                jpeg.Image_width = 40;
                jpeg.Image_height = 24;
                jpeg.Input_components = 3;
                jpeg.In_color_space = J_COLOR_SPACE.JCS_RGB;
                jpeg.jpeg_set_defaults();
                jpeg.jpeg_start_compress(true);
                byte[] red = new byte[40 * 3];
                // Only the red byte of each RGB triple is 255; green and blue stay 0.
                for (int x = 0; x < 40; x++) red[x * 3] = 255;
                for (int y = 0; y < 24; y++) jpeg.jpeg_write_scanlines(new[] { red }, 1);
                jpeg.jpeg_finish_compress();
            }
        }

        [Fact]
        public void JpgToTifKeepsSizeAndColours()
        {
            RedJpeg(P("in.jpg"));

            TifConverter.JpgToTif(P("in.jpg"), P("out.tif"));

            using (Tiff t = Tiff.Open(P("out.tif"), "r"))
            {
                // A JPEG becomes an uncompressed TIFF.
                Assert.Equal(Compression.NONE, (Compression)t.GetField(TiffTag.COMPRESSION)[0].ToInt());
                Assert.Equal(40, t.GetField(TiffTag.IMAGEWIDTH)[0].ToInt());
                Assert.Equal(24, t.GetField(TiffTag.IMAGELENGTH)[0].ToInt());
                // Index 40 * 12 + 20 is row 12, column 20, near the centre; JPEG is lossy, so the
                // check uses thresholds rather than exact values.
                int px = Pixels(t, 40, 24)[40 * 12 + 20];
                Assert.True(Tiff.GetR(px) > 230 && Tiff.GetG(px) < 30, px.ToString("X8"));
            }
        }

        [Theory]
        [InlineData(Compression.CCITTFAX4, Photometric.MINISBLACK, "/K -1", "/BlackIs1 true")]
        [InlineData(Compression.CCITTFAX3, Photometric.MINISWHITE, "/K 0", "/BlackIs1 false")]
        public void TifToPdfPassesTheFaxDataThrough(Compression compression, Photometric photometric, string k, string blackIs1)
        {
            // Page width 1728 matches the /Columns value the PDF must report.
            using (Tiff t = Tiff.Open(P("in.tif"), "w")) Page(t, 1728, 40, compression, photometric);

            TifConverter.TifToPdf(P("in.tif"), P("out.pdf"));

            string pdf = Encoding.Latin1.GetString(File.ReadAllBytes(P("out.pdf")));
            Assert.StartsWith("%PDF-", pdf);
            // Each side is its pixel count divided by its dpi, times 72 points: 1728 / 204 * 72 =
            // 609.882 and 40 / 98 * 72 = 29.388.
            Assert.Contains("/MediaBox [0 0 609.882 29.388]", pdf);   // 1728 x 40 pixels at 204 x 98 dpi
            // There is one CCITTFaxDecode image per strip, two strips of 20 rows; /K -1 is G4 and
            // /K 0 is one-dimensional G3, and /BlackIs1 is true only for MINISBLACK.
            Assert.Equal(2, Regex.Matches(pdf, "/Filter /CCITTFaxDecode /DecodeParms << " + k + " /Columns 1728 /Rows 20 " + blackIs1).Count);

            // every object is where the xref table says
            Match xref = Regex.Match(pdf, @"startxref\n(\d+)\n%%EOF\n$");
            int at = int.Parse(xref.Groups[1].Value);
            // The section lists 7 objects: the free entry 0 and objects 1 to 6.
            Assert.StartsWith("xref\n0 7\n", pdf.Substring(at));
            MatchCollection entries = Regex.Matches(pdf.Substring(at), @"(\d{10}) 00000 n \n");
            Assert.Equal(6, entries.Count);
            // Each in-use entry's 10-digit offset must point at the header of the next object
            // number in order.
            for (int i = 0; i < 6; i++) Assert.StartsWith((i + 1) + " 0 obj\n", pdf.Substring(int.Parse(entries[i].Groups[1].Value)));
        }

        [Fact]
        public void TifToPdfRefusesATifThatIsNotFax()
        {
            // An uncompressed page is not fax data, so conversion throws and leaves no PDF behind.
            using (Tiff t = Tiff.Open(P("in.tif"), "w")) Page(t, 16, 8, Compression.NONE, Photometric.MINISBLACK);
            Assert.Throws<ElementsException>(() => TifConverter.TifToPdf(P("in.tif"), P("out.pdf")));
            Assert.False(File.Exists(P("out.pdf")));
        }
    }
}
