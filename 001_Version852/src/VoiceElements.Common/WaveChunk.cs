using System.IO;

namespace VoiceElements.Common
{
    internal abstract class WaveChunk
    {
        private uint m_ChunkId = 0;
        private uint m_ChunkDataSize = 0;
        private long m_FilePosition = 0;

        internal uint ChunkId
        {
            get { return m_ChunkId; }
            set { m_ChunkId = value; }
        }

        internal uint ChunkDataSize
        {
            get { return m_ChunkDataSize; }
            set { m_ChunkDataSize = value; }
        }

        // Where the chunk (its 8 byte header) starts in the file
        internal long FilePosition
        {
            get { return m_FilePosition; }
        }

        protected WaveChunk(uint chunkId)
        {
            m_ChunkId = chunkId;
        }

        // Consumes the chunk header, the subclass reads or skips the data
        protected WaveChunk(BinaryReader br)
        {
            m_FilePosition = br.BaseStream.Position;
            m_ChunkId = br.ReadUInt32();
            m_ChunkDataSize = br.ReadUInt32();
        }

        internal abstract void Write(BinaryWriter bw);

        /// <summary>
        /// Reads the chunk at the current position and leaves the stream at the
        /// start of the next chunk.  Returns null for a chunk we don't know
        /// (it is skipped) or when no chunk header is left in the stream.
        /// </summary>
        internal static WaveChunk FromBinaryReader(BinaryReader br)
        {
            long start = br.BaseStream.Position;

            if (br.BaseStream.Length - start < 8)
            {
                return null;
            }

            uint chunkId = br.ReadUInt32();
            uint chunkDataSize = br.ReadUInt32();
            br.BaseStream.Position = start;

            WaveChunk chunk = null;

            switch (chunkId)
            {
                case WaveChunkRIFF.RIFF:
                    chunk = new WaveChunkRIFF(br);
                    break;
                case WaveChunkFmt.FMT:
                    chunk = new WaveChunkFmt(br);
                    break;
                case WaveChunkData.DATA:
                    chunk = new WaveChunkData(br);
                    break;
                case WaveChunkFact.FACT:
                    chunk = new WaveChunkFact(br);
                    break;
                case WaveChunkList.LIST:
                    chunk = new WaveChunkList(br);
                    break;
            }

            // Chunks are word aligned: an odd sized chunk is followed by a pad byte
            br.BaseStream.Position = start + 8 + chunkDataSize + (chunkDataSize & 1);

            return chunk;
        }
    }
}
