using System.IO;

namespace VoiceElements.Common
{
    /// <summary>
    /// The data chunk keeps only its header. The sample bytes are never held in memory.
    /// </summary>
    internal class WaveChunkData:WaveChunk
    {
        /// <summary>
        /// The four ASCII bytes read as a little-endian uint, so writing this value puts them back
        /// in file order.
        /// </summary>
        internal const uint DATA = 0x61746164;  // "data"

        internal WaveChunkData():base(DATA)
        {
        }

        internal WaveChunkData(BinaryReader br):base(br)
        {
            // Skipping needs a seekable stream and moves past exactly ChunkDataSize bytes.
            ChunkId = DATA;

            // We skip over the actual wave data because it
            // could be Gigabytes of data and we don't plan
            // to alter it.  All we care about is the Header
            // information.

            br.BaseStream.Seek(ChunkDataSize, SeekOrigin.Current);
        }

        /// <summary>
        /// Only the 8-byte header is written here. Whoever writes the file must follow it with
        /// exactly ChunkDataSize bytes of samples.
        /// </summary>
        internal override void Write(BinaryWriter bw)
        {
            bw.Write(DATA);
            bw.Write(ChunkDataSize);
        }
    }
}
