/*
 * Reads and writes a RIFF LIST chunk of type INFO that holds one ICMT comment. The reader fills
 * Comment only when INFO is directly followed by ICMT. Write rebuilds the chunk from Comment,
 * padding it to an even length.
 */
using System;
using System.Text;
using System.IO;

namespace VoiceElements.Common
{
    internal class WaveChunkList:WaveChunk
    {
        public const uint LIST = 0x5453494C;   // "LIST"
        public const uint INFO = 0x4F464E49;   // "INFO"
        public const uint ICMT = 0x544D4349;   // "ICMT"

        private uint m_ICMT_chunk_size = 0;
        private string m_Comment;

        internal WaveChunkList():base(LIST){}

        internal uint ICMTChunkSize
        {
            get { return m_ICMT_chunk_size; }
            set { m_ICMT_chunk_size = value; }
        }

        internal string Comment
        {
            get { return m_Comment; }
            set { m_Comment = value; }
        }

        internal WaveChunkList(BinaryReader br):base(br)
        {
            ChunkId = LIST;

            uint info = br.ReadUInt32();
            uint icmt = br.ReadUInt32();

            // Any other LIST layout leaves Comment null, and Write needs Comment set first.
            if(info == INFO && icmt == ICMT)
            {
                    ICMTChunkSize = br.ReadUInt32();

                    byte[] commentBytes = br.ReadBytes((int)ICMTChunkSize);
                    // Trims the NUL padding byte that Write adds to odd-length comments.
                    Comment = System.Text.Encoding.UTF8.GetString(commentBytes).TrimEnd('\0');
            }
        }

        internal override void Write(BinaryWriter bw)
        {
            //Byte Alignment
            uint comment_size = (uint)Encoding.UTF8.GetByteCount(Comment);

            if (comment_size % 2 != 0)
            {
                comment_size++;
                Comment = Comment + '\0';
            }

            // Covers the INFO, ICMT and length fields (4 bytes each) plus the padded comment; a
            // 5-byte comment pads to 6, giving 18.
            ChunkDataSize = comment_size + 4 + 4 + 4;
            bw.Write(LIST);
            bw.Write(ChunkDataSize);
            bw.Write(INFO);
            bw.Write(ICMT);
            bw.Write(comment_size);
            bw.Write(Comment.ToCharArray());
        }
    }
}
