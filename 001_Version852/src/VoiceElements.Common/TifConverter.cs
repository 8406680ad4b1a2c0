/*
 * Offers three fax image conversions built on LibTiff and LibJpeg. TifToTif decodes every page to
 * RGBA, thresholds its luminance and writes a one-bit CCITT G4 page. JpgToTif decodes a JPEG one
 * scanline at a time into an uncompressed 8-bit gray or RGB TIF. TifToPdf reads the raw CCITT
 * strips of the current directory and builds a one-page PDF around them by hand, keeping object
 * offsets for its own xref table. The private helpers turn a failed open into an
 * ElementsException, convert resolution to dpi, and write PDF text with invariant formatting as
 * Latin-1 bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BitMiracle.LibTiff.Classic;
using BitMiracle.LibJpeg.Classic;

namespace VoiceElements.Common
{
    /// <summary>
    /// Converts images to and from the TIF format used for faxes.
    /// </summary>
    public static class TifConverter
    {
        /// <summary>
        /// Converts every page of a G3, G4 or JPEG compressed TIF file to a bilevel
        /// CCITT Group 4 TIF file, keeping the size and resolution of each page.
        /// </summary>
        /// <param name="inputFile">The TIF file to read.</param>
        /// <param name="outputFile">The TIF file to write.</param>
        public static void TifToTif(string inputFile, string outputFile)
        {
            using (Tiff input = OpenTiff(inputFile, "r"))
            using (Tiff output = OpenTiff(outputFile, "w"))
            {
                // Pages are counted as a short, which fits the two 16-bit values that PAGENUMBER
                // takes below.
                short pages = input.NumberOfDirectories();

                for (short page = 0; page < pages; page++)
                {
                    // This makes the page current, so every GetField below reads that page's tags.
                    input.SetDirectory(page);

                    int width = input.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                    int height = input.GetField(TiffTag.IMAGELENGTH)[0].ToInt();

                    // Let LibTiff decode whatever the page holds, then threshold it to 1 bit
                    int[] raster = new int[width * height];
                    // TOPLEFT puts row 0 first, so raster[y * width + x] is pixel (x, y) of output
                    // scanline y. For a 1728-wide page, pixel (3, 2) is at index 3459.
                    if (!input.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT))
                    {
                        throw new ElementsException(string.Format("Cannot read page {0} of TIF file {1}", page + 1, inputFile));
                    }

                    // The output tags must be set before the page's first WriteScanline.
                    // SUBFILETYPE PAGE marks each directory as one page of the document.
                    output.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                    output.SetField(TiffTag.IMAGEWIDTH, width);
                    output.SetField(TiffTag.IMAGELENGTH, height);
                    output.SetField(TiffTag.BITSPERSAMPLE, 1);
                    output.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                    output.SetField(TiffTag.COMPRESSION, Compression.CCITTFAX4);
                    // MINISWHITE means a set bit is black, which matches the bits set by the
                    // threshold below.
                    output.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISWHITE);
                    output.SetField(TiffTag.FILLORDER, FillOrder.MSB2LSB);
                    output.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
                    // One strip per page makes each page a single G4 stream.
                    output.SetField(TiffTag.ROWSPERSTRIP, height);
                    // Page numbers start at zero, so the first of three pages is written as (0,
                    // 3).
                    output.SetField(TiffTag.PAGENUMBER, page, pages);

                    FieldValue[] xres = input.GetField(TiffTag.XRESOLUTION);
                    FieldValue[] yres = input.GetField(TiffTag.YRESOLUTION);
                    // Resolution is copied only when both X and Y are present. GetFieldDefaulted
                    // supplies the TIFF default unit when the tag is missing.
                    if (xres != null && yres != null)
                    {
                        output.SetField(TiffTag.XRESOLUTION, xres[0].ToFloat());
                        output.SetField(TiffTag.YRESOLUTION, yres[0].ToFloat());
                        output.SetField(TiffTag.RESOLUTIONUNIT, input.GetFieldDefaulted(TiffTag.RESOLUTIONUNIT)[0].ToInt());
                    }

                    // The byte count is rounded up. Width 1728 gives 216 bytes, while width 1730
                    // gives 217, whose last six padding bits stay 0 (white).
                    byte[] line = new byte[(width + 7) / 8];
                    for (int y = 0; y < height; y++)
                    {
                        // Black bits are only ever ORed in, so without this clear the previous
                        // row's black pixels would carry into this row.
                        Array.Clear(line, 0, line.Length);
                        for (int x = 0; x < width; x++)
                        {
                            int rgba = raster[y * width + x];
                            // The weights add up to 1000, which keeps luma in the range 0 to 255;
                            // alpha is ignored. Pure red gives 76 and becomes black, while pure
                            // green gives 149 and stays white.
                            int luma = (Tiff.GetR(rgba) * 299 + Tiff.GetG(rgba) * 587 + Tiff.GetB(rgba) * 114) / 1000;
                            if (luma < 128)
                            {
                                // x >> 3 picks the byte and x & 7 picks the bit, counting from the
                                // most significant one as MSB2LSB needs. For example, x = 10 sets
                                // 0x20 in byte 1.
                                line[x >> 3] |= (byte)(0x80 >> (x & 7));    // 1 is black
                            }
                        }
                        output.WriteScanline(line, y);
                    }

                    // This ends the current page, and the next SetField calls start a new
                    // directory.
                    output.WriteDirectory();
                }
            }
        }

        /// <summary>
        /// Converts a JPEG image file to an uncompressed TIF file.
        /// </summary>
        /// <param name="inputFile">The JPEG file to read.</param>
        /// <param name="outputFile">The TIF file to write.</param>
        public static void JpgToTif(string inputFile, string outputFile)
        {
            // The decompressor reads from this stream until jpeg_finish_decompress, so the stream
            // has to outlive the TIF writing.
            using (FileStream fs = new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                jpeg_decompress_struct jpeg = new jpeg_decompress_struct(new jpeg_error_mgr());
                jpeg.jpeg_stdio_src(fs);
                jpeg.jpeg_read_header(true);
                // Gray JPEGs stay gray; any other source space is asked for as RGB. This makes
                // Output_components 1 or 3, which sets SAMPLESPERPIXEL and PHOTOMETRIC below.
                jpeg.Out_color_space = jpeg.Jpeg_color_space == J_COLOR_SPACE.JCS_GRAYSCALE ? J_COLOR_SPACE.JCS_GRAYSCALE : J_COLOR_SPACE.JCS_RGB;
                jpeg.jpeg_start_decompress();

                // The output dimensions are valid only after jpeg_start_decompress.
                int width = jpeg.Output_width;
                int height = jpeg.Output_height;
                int components = jpeg.Output_components;

                using (Tiff output = OpenTiff(outputFile, "w"))
                {
                    output.SetField(TiffTag.IMAGEWIDTH, width);
                    output.SetField(TiffTag.IMAGELENGTH, height);
                    output.SetField(TiffTag.BITSPERSAMPLE, 8);
                    output.SetField(TiffTag.SAMPLESPERPIXEL, components);
                    output.SetField(TiffTag.PHOTOMETRIC, components == 1 ? Photometric.MINISBLACK : Photometric.RGB);
                    output.SetField(TiffTag.COMPRESSION, Compression.NONE);
                    output.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                    // DefaultStripSize(0) lets LibTiff choose the rows per strip from the scanline
                    // size.
                    output.SetField(TiffTag.ROWSPERSTRIP, output.DefaultStripSize(0));

                    // An Unknown density unit carries only an aspect ratio, so no resolution is
                    // written in that case. Dots per cm maps to CENTIMETER, and every other unit
                    // maps to INCH.
                    if (jpeg.Density_unit != DensityUnit.Unknown && jpeg.X_density > 0 && jpeg.Y_density > 0)
                    {
                        output.SetField(TiffTag.XRESOLUTION, (float)jpeg.X_density);
                        output.SetField(TiffTag.YRESOLUTION, (float)jpeg.Y_density);
                        output.SetField(TiffTag.RESOLUTIONUNIT, jpeg.Density_unit == DensityUnit.DotsCm ? ResUnit.CENTIMETER : ResUnit.INCH);
                    }

                    // jpeg_read_scanlines fills an array of rows, and one reusable row is enough.
                    // A 640-wide RGB image gives 1920 bytes.
                    byte[][] row = new byte[][] { new byte[width * components] };
                    while (jpeg.Output_scanline < height)
                    {
                        // The scanline number is taken before the read, because
                        // jpeg_read_scanlines advances Output_scanline.
                        int y = jpeg.Output_scanline;
                        jpeg.jpeg_read_scanlines(row, 1);
                        output.WriteScanline(row[0], y);
                    }

                    output.WriteDirectory();
                }

                // This runs only after the TIF is closed. An exception thrown earlier skips it,
                // although the using still closes the file stream.
                jpeg.jpeg_finish_decompress();
            }
        }

        /// <summary>
        /// Converts the page of a G3 or G4 compressed TIF file to a one page PDF file.
        /// The CCITT data is copied as it is; each strip of the TIF becomes one image.
        /// </summary>
        /// <param name="inputFile">The TIF file to read.</param>
        /// <param name="outputFile">The PDF file to write.</param>
        public static void TifToPdf(string inputFile, string outputFile)
        {
            // The raw strips are collected while the TIF is open, so the TIF is closed before the
            // PDF is written. Only the current directory, the first page, is read.
            List<byte[]> strips = new List<byte[]>();
            int width, height, rowsPerStrip, k;
            bool blackIs1;
            float xres, yres;

            using (Tiff input = OpenTiff(inputFile, "r"))
            {
                Compression compression = (Compression)input.GetFieldDefaulted(TiffTag.COMPRESSION)[0].ToInt();
                if (compression != Compression.CCITTFAX3 && compression != Compression.CCITTFAX4)
                {
                    throw new ElementsException(string.Format("TIF file {0} is not G3 or G4 compressed.", inputFile));
                }

                width = input.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                height = input.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                rowsPerStrip = input.GetFieldDefaulted(TiffTag.ROWSPERSTRIP)[0].ToInt();
                // A non-positive or too-large value is clamped to height, which makes the row
                // arithmetic below treat the page as a single strip.
                if (rowsPerStrip <= 0 || rowsPerStrip > height)
                {
                    rowsPerStrip = height;
                }

                // CCITT white is pixel value 0, which a min-is-black page shows as black
                FieldValue[] photometric = input.GetField(TiffTag.PHOTOMETRIC);
                // A missing PHOTOMETRIC tag counts as min-is-white and gives BlackIs1 false.
                blackIs1 = photometric != null && (Photometric)photometric[0].ToInt() == Photometric.MINISBLACK;

                FieldValue[] t4 = input.GetField(TiffTag.T4OPTIONS);
                // T4OPTIONS are read only for G3 and are treated as 0 for G4.
                int t4Options = compression == Compression.CCITTFAX3 && t4 != null ? t4[0].ToInt() : 0;
                // Fill bits before the EOLs (T4OPTIONS FILLBITS) are plain T.4: no EncodedByteAlign for them
                k = compression == Compression.CCITTFAX4 ? -1 : ((t4Options & (int)Group3Opt.ENCODING2D) != 0 ? 1 : 0);

                // A missing or non-positive resolution falls back to 204 by 196 dpi, and those
                // values size the page below.
                xres = ResolutionInDpi(input, TiffTag.XRESOLUTION, 204f);
                yres = ResolutionInDpi(input, TiffTag.YRESOLUTION, 196f);

                // GetFieldDefaulted gives MSB2LSB when FILLORDER is missing, so only an explicit
                // LSB2MSB leads to reversal.
                bool reverseBits = (FillOrder)input.GetFieldDefaulted(TiffTag.FILLORDER)[0].ToInt() == FillOrder.LSB2MSB;
                int count = input.NumberOfStrips();
                for (int strip = 0; strip < count; strip++)
                {
                    // RawStripSize sizes the buffer, and ReadRawStrip returns the bytes actually
                    // read. The array is trimmed to that count so that each image's /Length
                    // matches its data.
                    byte[] data = new byte[input.RawStripSize(strip)];
                    int read = input.ReadRawStrip(strip, data, 0, data.Length);
                    if (read < 0)
                    {
                        throw new ElementsException(string.Format("Cannot read TIF file {0}", inputFile));
                    }
                    if (reverseBits)
                    {
                        Tiff.ReverseBits(data, read);     // PDF wants the most significant bit first
                    }
                    Array.Resize(ref data, read);
                    strips.Add(data);
                }
            }

            // Points are pixels × 72 / dpi. For example, 1728 px at 204 dpi gives 609.88 pt, and
            // 2200 rows at 196 dpi give 808.16 pt.
            float pageWidth = width * 72f / xres;
            float pageHeight = height * 72f / yres;

            using (FileStream pdf = new FileStream(outputFile, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // offsets[i] is the file position of object i + 1. Objects are written strictly in
                // number order, which is what the xref table relies on.
                List<long> offsets = new List<long>();

                // The second header line is a comment of four characters above 127, which Latin-1
                // writes as single bytes so the file reads as binary.
                PdfWrite(pdf, "%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");

                offsets.Add(pdf.Position);
                PdfWrite(pdf, "1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");

                offsets.Add(pdf.Position);
                PdfWrite(pdf, "2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n");

                StringBuilder images = new StringBuilder();
                StringBuilder content = new StringBuilder();
                // Image names and the content stream are built before object 3, because the page's
                // resources list the names. Image objects are numbered from 5, after the content
                // stream (4).
                for (int i = 0; i < strips.Count; i++)
                {
                    // The last strip can be shorter than the rest. With height 2200 and 1000 rows
                    // per strip, the strips have 1000, 1000 and 200 rows.
                    int rows = Math.Min(rowsPerStrip, height - i * rowsPerStrip);
                    float top = i * rowsPerStrip * 72f / yres;
                    float stripHeight = rows * 72f / yres;
                    images.AppendFormat(" /Im{0} {1} 0 R", i, 5 + i);
                    // PDF's y axis points up, so a strip's bottom lies at pageHeight − top −
                    // stripHeight. The cm matrix stretches the unit image square to pageWidth by
                    // stripHeight. At 196 dpi, strip 1 of 1000 rows starts 367.347 pt from the
                    // top.
                    content.Append(Pdf("q {0:0.###} 0 0 {1:0.###} 0 {2:0.###} cm /Im{3} Do Q\n", pageWidth, stripHeight, pageHeight - top - stripHeight, i));
                }

                offsets.Add(pdf.Position);
                PdfWrite(pdf, Pdf("3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.###} {1:0.###}] /Resources << /XObject <<{2} >> >> /Contents 4 0 R >>\nendobj\n",
                    pageWidth, pageHeight, images));

                offsets.Add(pdf.Position);
                // content.Length counts characters, which equals the byte count because the
                // content is plain ASCII written as Latin-1.
                PdfWrite(pdf, Pdf("4 0 obj\n<< /Length {0} >>\nstream\n{1}endstream\nendobj\n", content.Length, content));

                for (int i = 0; i < strips.Count; i++)
                {
                    int rows = Math.Min(rowsPerStrip, height - i * rowsPerStrip);
                    offsets.Add(pdf.Position);
                    // Each image's Rows is its own strip's row count, and Length is that strip's
                    // trimmed byte size.
                    PdfWrite(pdf, Pdf("{0} 0 obj\n<< /Type /XObject /Subtype /Image /Width {1} /Height {2} /ColorSpace /DeviceGray /BitsPerComponent 1 " +
                        "/Filter /CCITTFaxDecode /DecodeParms << /K {3} /Columns {1} /Rows {2} /BlackIs1 {4} >> /Length {5} >>\nstream\n",
                        5 + i, width, rows, k, blackIs1 ? "true" : "false", strips[i].Length));
                    pdf.Write(strips[i], 0, strips[i].Length);
                    PdfWrite(pdf, "\nendstream\nendobj\n");
                }

                long xref = pdf.Position;
                StringBuilder table = new StringBuilder();
                // Entry 0 is the free-list head, so Size is offsets.Count + 1. Three strips make
                // seven objects and Size 8. Every entry is exactly 20 bytes, as the xref format
                // requires.
                table.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", offsets.Count + 1);
                foreach (long offset in offsets)
                {
                    table.AppendFormat("{0:D10} 00000 n \n", offset);
                }
                table.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", offsets.Count + 1, xref);
                PdfWrite(pdf, table.ToString());
            }
        }

        /// <summary>
        /// Tiff.Open returns null on failure, and this turns that into an ElementsException so that
        /// callers never get a null Tiff.
        /// </summary>
        private static Tiff OpenTiff(string filename, string mode)
        {
            Tiff tif = Tiff.Open(filename, mode);
            if (tif == null)
            {
                throw new ElementsException(string.Format("Cannot open TIF file {0}", filename));
            }
            return tif;
        }

        /// <summary>
        /// Gives dots per inch, or `missing` when the tag is absent or non-positive. A CENTIMETER
        /// unit is scaled, so 80 per cm becomes 203.2 dpi; any other unit is used as it stands.
        /// </summary>
        private static float ResolutionInDpi(Tiff tif, TiffTag tag, float missing)
        {
            FieldValue[] value = tif.GetField(tag);
            if (value == null || value[0].ToFloat() <= 0)
            {
                return missing;
            }
            if ((ResUnit)tif.GetFieldDefaulted(TiffTag.RESOLUTIONUNIT)[0].ToInt() == ResUnit.CENTIMETER)
            {
                return value[0].ToFloat() * 2.54f;
            }
            return value[0].ToFloat();
        }

        private static string Pdf(string format, params object[] args)
        {
            // The invariant culture keeps '.' as the decimal separator, as in 609.88 rather than
            // 609,88, which PDF syntax needs.
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        private static void PdfWrite(Stream pdf, string text)
        {
            // Latin-1 maps each character from 0 to 255 to one byte, so the header's characters
            // stay single bytes and positions match the text lengths.
            byte[] bytes = Encoding.Latin1.GetBytes(text);
            pdf.Write(bytes, 0, bytes.Length);
        }
    }
}
