using System.IO;

namespace VoiceElements.Common
{
    /// <summary>
    /// The fact chunk is recognized and skipped. Its contents are not kept.
    /// </summary>
    internal class WaveChunkFact : WaveChunk
    {
        internal const uint FACT = 0x74636166;  // "fact"

        internal WaveChunkFact():base(FACT)
        {
        }

        internal WaveChunkFact(BinaryReader br):base(br)
        {
            // The skip requires a seekable stream. ChunkDataSize must already have been set by the
            // base constructor.
            ChunkId = FACT;

            //Seek past the Fact Data since we don't do anything with it
            br.BaseStream.Seek(ChunkDataSize, SeekOrigin.Current);
        }

        internal override void Write(BinaryWriter bw)
        {
            bw.Write (FACT);
            bw.Write (ChunkDataSize);
        }
    }
}
