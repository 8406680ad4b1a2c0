using System.IO;

namespace VoiceElements.Common
{
    internal class WaveChunkRIFF : WaveChunk
    {
        internal const uint RIFF = 0x46464952;  // "RIFF"
        internal const uint WAVE = 0x45564157;  // "WAVE"

        private WaveChunkFmt m_WaveChunkFmt = null;
        private WaveChunkData m_WaveChunkData = null;
        private WaveChunkList m_WaveChunkList = null;

        internal WaveChunkFmt WaveChunkFmt
        {
            get { return m_WaveChunkFmt; }
        }

        internal WaveChunkData WaveChunkData
        {
            get { return m_WaveChunkData; }
        }

        internal WaveChunkList WaveChunkList
        {
            get { return m_WaveChunkList; }
        }

        internal WaveChunkRIFF(BinaryReader br):base(br)
        {
            ChunkId = RIFF;

            uint formType = br.ReadUInt32();

            if (formType != WAVE)
            {
                return;
            }

            // Walk the sub chunks, keeping the first of each kind we use
            while (br.BaseStream.Length - br.BaseStream.Position >= 8)
            {
                WaveChunk chunk = WaveChunk.FromBinaryReader(br);

                if (chunk is WaveChunkFmt && m_WaveChunkFmt == null)
                {
                    m_WaveChunkFmt = (WaveChunkFmt)chunk;
                }
                else if (chunk is WaveChunkData && m_WaveChunkData == null)
                {
                    m_WaveChunkData = (WaveChunkData)chunk;
                }
                else if (chunk is WaveChunkList && m_WaveChunkList == null)
                {
                    m_WaveChunkList = (WaveChunkList)chunk;
                }
            }
        }

        /// <summary>
        /// Parses a wave file.  Returns null if the file is not a RIFF file.
        /// </summary>
        internal static WaveChunkRIFF FromFile(string filename)
        {
            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            BinaryReader br = new BinaryReader(fs);

            try
            {
                return WaveChunk.FromBinaryReader(br) as WaveChunkRIFF;
            }
            finally
            {
                br.Close();
                fs.Close();
            }
        }

        // Writes the RIFF header and the form type; the sub chunks write themselves
        internal override void Write(BinaryWriter bw)
        {
            bw.Write(RIFF);
            bw.Write(ChunkDataSize);
            bw.Write(WAVE);
        }
    }
}
