/*
 * Holds the format chunk of a RIFF wave file: codec, channel count, sample rate, byte rate, block
 * alignment, bits per sample and any extra format bytes. The BinaryReader constructor reads these
 * fields in file order, and Write emits the chunk id, size and the same fields in that order, so a
 * parsed chunk can be written back. ChunkDataSize decides whether the extra-bytes section exists.
 * At 16, only the fixed fields are read or written.
 */
using System.IO;

namespace VoiceElements.Common
{
    internal class WaveChunkFmt : WaveChunk
    {
        public const uint FMT = 0x20746D66; // "fmt "

        private ushort m_CompressionCode = 0;
        private ushort m_NumberOfChannels = 0;
        private uint m_SampleRate = 0;
        private uint m_AverageBytesPerSecond = 0;
        private ushort m_BlockAlign = 0;
        private ushort m_SignificantBitsPerSample = 0;
        private ushort m_ExtraFormatBytesDataSize = 0;
        private byte[] m_ExtraFormatBytes = null;

        internal ushort CompressionCode
        {
            get { return m_CompressionCode; }
            set { m_CompressionCode = value; }
        }
        internal ushort NumberOfChannels
        {
            get { return m_NumberOfChannels; }
            set { m_NumberOfChannels = value; }
        }
        internal uint SampleRate
        {
            get { return m_SampleRate; }
            set { m_SampleRate = value; }
        }
        internal uint AverageBytesPerSecond
        {
            get { return m_AverageBytesPerSecond; }
            set { m_AverageBytesPerSecond = value; }
        }
        internal ushort BlockAlign
        {
            get { return m_BlockAlign; }
            set { m_BlockAlign = value; }
        }
        internal ushort SignificantBitsPerSample
        {
            get { return m_SignificantBitsPerSample; }
            set { m_SignificantBitsPerSample = value; }
        }
        internal ushort ExtraFormatBytesDataSize
        {
            get { return m_ExtraFormatBytesDataSize; }
            set { m_ExtraFormatBytesDataSize = value; }
        }
        internal byte[] ExtraFormatBytes
        {
            get { return m_ExtraFormatBytes; }
            set { m_ExtraFormatBytes = value; }
        }

        internal WaveChunkFmt():base(FMT)
        {
            // 16 bytes is the size of the six fixed fields (2+2+4+4+2+2), so a new chunk writes no
            // extra-bytes section.
            ChunkDataSize = 16;
            m_CompressionCode = 0;
            m_NumberOfChannels = 0;
            m_SampleRate = 0;
            m_AverageBytesPerSecond = 0;
            m_BlockAlign = 0;
            m_SignificantBitsPerSample = 0;
            m_ExtraFormatBytesDataSize = 0;
            m_ExtraFormatBytes = null;
        }

        internal WaveChunkFmt(BinaryReader br):base(br)
        {
            ChunkId = FMT;

            m_CompressionCode = br.ReadUInt16();
            m_NumberOfChannels = br.ReadUInt16();
            m_SampleRate = br.ReadUInt32();
            m_AverageBytesPerSecond = br.ReadUInt32();
            m_BlockAlign = br.ReadUInt16();
            m_SignificantBitsPerSample = br.ReadUInt16();

            // A size above 16 means a 2-byte extra-size field follows the fixed fields.
            if (ChunkDataSize > 16)
            {
                m_ExtraFormatBytesDataSize = br.ReadUInt16();
                if (m_ExtraFormatBytesDataSize != 0)
                {
                    m_ExtraFormatBytes = new byte[m_ExtraFormatBytesDataSize];
                    m_ExtraFormatBytes = br.ReadBytes(m_ExtraFormatBytesDataSize);
                }
                else
                {
                    // When the stored extra size is zero, the byte count comes from the chunk size
                    // instead: the chunk size minus 16 fixed bytes minus the 2-byte size field.
                    // For example, a ChunkDataSize of 21 gives 3, which is recorded as the extra
                    // size, then rounded up to 4 so the read ends on the even boundary RIFF chunks
                    // are padded to.
                    long newDataSize = ChunkDataSize - 18;

                    m_ExtraFormatBytesDataSize = (ushort)newDataSize;

                    if (newDataSize % 2 == 1)
                        newDataSize++;

                    m_ExtraFormatBytes = br.ReadBytes((ushort)newDataSize);
                }
            }
        }

        internal override void Write (BinaryWriter bw)
        {
            bw.Write(FMT);
            bw.Write(ChunkDataSize);
            bw.Write(m_CompressionCode);
            bw.Write(m_NumberOfChannels);
            bw.Write(m_SampleRate);
            bw.Write(m_AverageBytesPerSecond);
            bw.Write(m_BlockAlign);
            bw.Write(m_SignificantBitsPerSample);

            // Mirrors the reader. The extra-size field is written only when ChunkDataSize exceeds
            // 16, and the extra bytes only when that size is nonzero. A missing array is written
            // as zeros of that length.
            if (ChunkDataSize > 16)
            {
                bw.Write(m_ExtraFormatBytesDataSize);
                if (m_ExtraFormatBytesDataSize != 0)
                {
                    if (m_ExtraFormatBytes == null)
                    {
                        m_ExtraFormatBytes = new byte[m_ExtraFormatBytesDataSize];
                    }
                    bw.Write(m_ExtraFormatBytes);
                }
            }
        }
    }
}
