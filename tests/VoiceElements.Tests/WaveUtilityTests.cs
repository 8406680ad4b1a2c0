/*
 * Checks WaveUtility's append, concatenation, comment and VAP routines on files in a per-test
 * temporary directory that Dispose removes. Wave builds PCM files byte by byte, Vap builds VAP
 * files, and Data walks RIFF chunks itself, so results are checked without relying on WaveUtility.
 * The tests also confirm that rejected inputs leave the target files unchanged and that no extra
 * files are left behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using VoiceElements.Common;
using Xunit;

namespace VoiceElements.Tests
{
    public class WaveUtilityTests : IDisposable
    {
        readonly string m_Dir = Directory.CreateTempSubdirectory("vewave").FullName;

        public void Dispose() { Directory.Delete(m_Dir, true); }

        string P(string name) { return Path.Combine(m_Dir, name); }

        /// <summary>
        /// Values wrap through the byte cast: Bytes(3, 254) gives 254, 255, 0.
        /// </summary>
        internal static byte[] Bytes(int count, int first) { return Enumerable.Range(first, count).Select(i => (byte)i).ToArray(); }

        // A PCM wave file (8 kHz, 16 bit, mono); a comment goes in a LIST chunk after the data, as other tools write it
        internal static byte[] Wave(byte[] data, string comment = null)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms, Encoding.ASCII);
            // The RIFF size is a zero placeholder until the total length is known.
            bw.Write("RIFF\0\0\0\0WAVEfmt ".ToCharArray());
            // fmt chunk: size 16, PCM format 1, one channel, 8000 Hz, byte rate 8000 * 2 = 16000,
            // block align 2, 16 bits.
            bw.Write(16); bw.Write((short)1); bw.Write((short)1); bw.Write(8000); bw.Write(16000); bw.Write((short)2); bw.Write((short)16);
            bw.Write("data".ToCharArray()); bw.Write(data.Length); bw.Write(data);
            // An odd-sized chunk is followed by one zero pad byte that its size does not count.
            if (data.Length % 2 == 1) bw.Write((byte)0);
            if (comment != null)
            {
                // The LIST size covers "INFO" and "ICMT" (8 bytes), the 4-byte ICMT size and the
                // text, which is written with no terminator or padding.
                bw.Write("LIST".ToCharArray()); bw.Write(12 + comment.Length); bw.Write("INFOICMT".ToCharArray());
                bw.Write(comment.Length); bw.Write(comment.ToCharArray());
            }
            bw.Flush();
            byte[] wave = ms.ToArray();
            // The RIFF size excludes the 8 bytes of the "RIFF" tag and the size field itself.
            BitConverter.GetBytes(wave.Length - 8).CopyTo(wave, 4);
            return wave;
        }

        // Checks the RIFF size and returns the bytes of the data chunk
        internal static byte[] Data(string file)
        {
            byte[] b = File.ReadAllBytes(file);
            Assert.Equal(b.Length - 8, BitConverter.ToInt32(b, 4));
            // The walk starts after the 12-byte RIFF/WAVE header and steps over each 8-byte chunk
            // header, its data and any pad byte: 33 data bytes at offset 36 put the next chunk at
            // 36 + 8 + 33 + 1 = 78.
            for (int p = 12, size; p + 8 <= b.Length; p += 8 + size + (size & 1))
            {
                size = BitConverter.ToInt32(b, p + 4);
                if (Encoding.ASCII.GetString(b, p, 4) == "data") return b.Skip(p + 8).Take(size).ToArray();
            }
            throw new Exception("no data chunk in " + file);
        }

        // VAP: 6 int header (max entries, rate, used, -, bytes used, -), then per entry offset, length, comment offset
        internal static byte[] Vap(params byte[][] entries)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            // Both the maximum and the used counts are the entry count; bytes used stays 0.
            foreach (int v in new[] { entries.Length, 8000, entries.Length, 0, 0, 0 }) bw.Write(v);
            // Entry data begins after the 24-byte header and 12 bytes of table per entry, so at 60
            // for three entries.
            int offset = 24 + 12 * entries.Length;
            foreach (byte[] e in entries) { bw.Write(offset); bw.Write(e.Length); bw.Write(0); offset += e.Length; }
            foreach (byte[] e in entries) bw.Write(e);
            return ms.ToArray();
        }

        [Fact]
        public void AppendConcatAndCommentsKeepLengthsAndComment()
        {
            File.WriteAllBytes(P("a.wav"), Wave(Bytes(100, 0)));
            File.WriteAllBytes(P("b.wav"), Wave(Bytes(60, 100)));

            // Append extends a.wav in place with b.wav's samples.
            WaveUtility.Append(P("a.wav"), P("b.wav"));
            Assert.Equal(Bytes(160, 0), Data(P("a.wav")));

            WaveUtility.Concat(new[] { P("a.wav"), P("b.wav") }, P("c.wav"));
            byte[] all = Bytes(160, 0).Concat(Bytes(60, 100)).ToArray();
            Assert.Equal(all, Data(P("c.wav")));

            // the second comment replaces the first one (odd length, so padded)
            WaveUtility.WaveWriteComment(P("c.wav"), "first comment");
            WaveUtility.WaveWriteComment(P("c.wav"), "second");
            Assert.Equal("second", WaveUtility.WaveGetComment(P("c.wav")));
            Assert.Equal(all, Data(P("c.wav")));
            // Only a, b and c exist, so no backup or temporary file is left behind.
            Assert.Equal(3, Directory.GetFiles(m_Dir).Length);
        }

        [Fact]
        public void CommentAfterOddSizedDataIsFoundAndReplaced()
        {
            // The 33-byte data chunk is odd, so the LIST chunk follows a pad byte.
            File.WriteAllBytes(P("x.wav"), Wave(Bytes(33, 0), "note"));
            Assert.Equal("note", WaveUtility.WaveGetComment(P("x.wav")));

            // the new comment, not only ASCII, takes the old LIST chunk's place
            WaveUtility.WaveWriteComment(P("x.wav"), "café");
            Assert.Equal("café", WaveUtility.WaveGetComment(P("x.wav")));
            Assert.Equal(Bytes(33, 0), Data(P("x.wav")));
            // Exactly one LIST chunk remains after the rewrite.
            Assert.Single(Encoding.ASCII.GetString(File.ReadAllBytes(P("x.wav"))).Split("LIST").Skip(1));
        }

        [Fact]
        public void AppendFromVapTakesEntriesInOrderAndSkipsBadIndices()
        {
            byte[] e0 = Bytes(40, 1), e1 = Bytes(120, 50), e2 = Bytes(30, 200);
            File.WriteAllBytes(P("p.vap"), Vap(e0, Wave(e1), e2));   // an entry that is a whole wave file gives its data only
            File.WriteAllBytes(P("base.wav"), Wave(Bytes(10, 0)));

            // Indices 7 and 9 lie past the three entries and are skipped; the others are appended
            // in the order given, not in file order.
            WaveUtility.AppendFromVap(P("base.wav"), P("p.vap"), new[] { 2, 7, 0, 1, 9 });

            Assert.Equal(Bytes(10, 0).Concat(e2).Concat(e0).Concat(e1).ToArray(), Data(P("base.wav")));
        }

        [Fact]
        public void BadArgumentsAndFilesAreRefused()
        {
            string w = P("w.wav"), txt = P("t.txt"), other = P("o.wav"), c = P("c.wav");
            File.WriteAllBytes(w, Wave(Bytes(10, 0)));
            File.WriteAllText(txt, "not a wave file");
            byte[] o = Wave(Bytes(10, 0));
            // Offset 24 is the low byte of the sample rate: the fmt header ends at 20, then come 2
            // bytes of format and 2 of channel count.
            o[24] = 0x11;   // another sample rate
            File.WriteAllBytes(other, o);

            Assert.Throws<ElementsException>(() => WaveUtility.AppendFromVap(null, txt, new[] { 0 }));
            Assert.Throws<ElementsException>(() => WaveUtility.AppendFromVap(w, null, new[] { 0 }));
            // An empty index list is refused like a null file name.
            Assert.Throws<ElementsException>(() => WaveUtility.AppendFromVap(w, txt, new int[0]));
            Assert.Throws<ElementsException>(() => WaveUtility.Concat(null, c));
            // Concat needs at least two inputs.
            Assert.Throws<ElementsException>(() => WaveUtility.Concat(new[] { w }, c));
            Assert.Throws<ElementsException>(() => WaveUtility.Concat(new[] { w, other }, c));
            // Failed concatenations create no output file.
            Assert.False(File.Exists(c));
            Assert.Throws<ElementsException>(() => WaveUtility.Append(w, txt));
            Assert.Throws<ElementsException>(() => WaveUtility.Append(w, other));
            // A wave without a comment makes WaveGetComment throw.
            Assert.Throws<ElementsException>(() => WaveUtility.WaveGetComment(w));
            // Neither refused Append changed w's samples.
            Assert.Equal(Bytes(10, 0), Data(w));

            // the file can't be replaced: the error reaches the caller and the new file is removed
            Directory.CreateDirectory(w + ".BAK/in");
            // A non-empty directory takes the name w.wav.BAK, so replacing w fails and the
            // IOException reaches the caller.
            Assert.Throws<IOException>(() => WaveUtility.WaveWriteComment(w, "kept out"));
            Assert.Equal(Bytes(10, 0), Data(w));
            // GetFiles lists no directories, so the .BAK directory is not counted; only these
            // pre-existing files remain.
            Assert.Equal(new[] { c, other, txt, w }.Where(File.Exists).OrderBy(f => f), Directory.GetFiles(m_Dir).OrderBy(f => f));
        }
    }
}
