using System;
using System.Collections.Generic;
using System.IO;

namespace VoiceElements.Common
{
    /// <summary>
    /// This class offers some common utilities for manipluating wave files.
    /// All the utility methods require that the files are written with the
    /// same format types, otherwise an exception will be thrown.
    /// </summary>
	public class WaveUtility
	{

		#region Public Methods

        /// <summary>
        /// Concats two wave files and concats the resulting
        /// wave to the basefile.
        /// </summary>
        /// <param name="baseFile"></param>
        /// <param name="appendedFile"></param>
        public static void Append(string baseFile, string appendedFile)
        {
            WaveChunkRIFF baseRIFF = WaveChunkRIFF.FromFile(baseFile);
            WaveChunkRIFF appendedRIFF = WaveChunkRIFF.FromFile(appendedFile);

            //First Check some stuff

            if (baseRIFF == null)
            {
                throw new ElementsException(string.Format("Bad Wave File {0}", baseFile));
            }

            if (baseRIFF.WaveChunkFmt == null)
            {
                throw new ElementsException(string.Format("Cant Find Fmt Chunk in File {0}", baseFile));
            }

            if (baseRIFF.WaveChunkData == null)
            {
                throw new ElementsException(string.Format("Cant Find Data Chunk in File {0}", baseFile));
            }

            if (appendedRIFF == null)
            {
                throw new ElementsException(string.Format("Bad Wave File {0}", appendedFile));
            }

            if (appendedRIFF.WaveChunkFmt == null)
            {
                throw new ElementsException(string.Format("Cant Find Fmt Chunk in File {0}", appendedFile));
            }

            if (appendedRIFF.WaveChunkData == null)
            {
                throw new ElementsException(string.Format("Cant Find Data Chunk in File {0}", appendedFile));
            }

            if (baseRIFF.WaveChunkFmt.AverageBytesPerSecond != appendedRIFF.WaveChunkFmt.AverageBytesPerSecond || 
                baseRIFF.WaveChunkFmt.BlockAlign != appendedRIFF.WaveChunkFmt.BlockAlign||
                baseRIFF.WaveChunkFmt.CompressionCode != appendedRIFF.WaveChunkFmt.CompressionCode||
                baseRIFF.WaveChunkFmt.NumberOfChannels != appendedRIFF.WaveChunkFmt.NumberOfChannels ||
                baseRIFF.WaveChunkFmt.SampleRate != appendedRIFF.WaveChunkFmt.SampleRate ||
                baseRIFF.WaveChunkFmt.SignificantBitsPerSample != appendedRIFF.WaveChunkFmt.SignificantBitsPerSample
                )
            {
                throw new ElementsException("The Two Wave File Formats are not the same!");
            }

            FileStream fs = new FileStream(baseFile, FileMode.Open, FileAccess.Write, FileShare.None);
            BinaryWriter bw = new BinaryWriter(fs);

            //Used a try/finally to unlock the files
            try
            {
                fs.Position = baseRIFF.WaveChunkData.FilePosition + baseRIFF.WaveChunkData.ChunkDataSize +8;

                FileStream appendedFS = new FileStream(appendedFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                BinaryReader appendedBR = new BinaryReader(appendedFS);

                try
                {
                    appendedBR.BaseStream.Position = appendedRIFF.WaveChunkData.FilePosition + 8;

                    uint fileLength = appendedRIFF.WaveChunkData.ChunkDataSize;
                    while (fileLength > 0)
                    {
                        byte[] buff = null;
                        if (fileLength < 262144)
                        {
                            buff = appendedBR.ReadBytes((int)fileLength);
                            fileLength -= fileLength;
                        }
                        else
                        {
                            buff = appendedBR.ReadBytes(262144);
                            fileLength -= 262144;
                        }
                        bw.Write(buff);
                    }
                }
                finally
                {
                    appendedBR.Close();
                    appendedFS.Close();
                }

                baseRIFF.ChunkDataSize += appendedRIFF.WaveChunkData.ChunkDataSize;
                baseRIFF.WaveChunkData.ChunkDataSize += appendedRIFF.WaveChunkData.ChunkDataSize;

                fs.Position = baseRIFF.FilePosition;
                baseRIFF.Write(bw);

                fs.Position = baseRIFF.WaveChunkData.FilePosition;
                baseRIFF.WaveChunkData.Write(bw);
            }
            finally
            {
                bw.Close();
                fs.Close();
            }
        }

        /// <summary>
        /// concatenates the specified WAVE files into a single WAV file. The
        /// rift file structure for all of the WAVE files must be the same and
        /// contain chunks: RIFF, fmt, and data. The header for each file must
        /// also be identical.
        /// The last file in the list will also contain an INFO chunk for the
        /// list of merged WAVE files.
        /// </summary>
        /// <param name="inputFiles">the list of input files to merge</param>
        /// <param name="outputFile">the output file to create containing the merger of all
        /// input files</param>
        public static void Concat(string[] inputFiles,string outputFile)
        {
            if (inputFiles == null || inputFiles.Length < 2)
            {
                throw new ElementsException("You must specify an array of at least 2 files!");
            }


            WaveChunkRIFF firstFileRIFF = WaveChunkRIFF.FromFile(inputFiles[0]);

            if (firstFileRIFF == null)
            {
                throw new ElementsException(string.Format("Bad Wave File {0}", inputFiles[0]));
            }

            if (firstFileRIFF.WaveChunkFmt == null)
            {
                throw new ElementsException(string.Format("Cant Find Fmt Chunk in File {0}", inputFiles[0]));
            }

            if (firstFileRIFF.WaveChunkData == null)
            {
                throw new ElementsException(string.Format("Cant Find Data Chunk in File {0}", inputFiles[0]));
            }

            //Now that we've scanned the first file, easier to start the total length with
            //it
            firstFileRIFF.ChunkDataSize = (uint)firstFileRIFF.WaveChunkData.FilePosition;

            firstFileRIFF.WaveChunkData.ChunkDataSize = 0;

            WaveChunkRIFF[] inputRIFFs = new WaveChunkRIFF[inputFiles.Length];

            bool successfulCompletion = false;

            FileStream fs = new FileStream(outputFile, FileMode.Create, FileAccess.Write, FileShare.None);
            BinaryWriter bw = new BinaryWriter(fs);

            //Now write some files

            fs.Position = firstFileRIFF.FilePosition;
            firstFileRIFF.Write(bw);

            fs.Position = firstFileRIFF.WaveChunkFmt.FilePosition;
            firstFileRIFF.WaveChunkFmt.Write(bw);

            fs.Position = firstFileRIFF.WaveChunkData.FilePosition;
            firstFileRIFF.WaveChunkData.Write(bw);
            fs.Position = firstFileRIFF.WaveChunkData.FilePosition + 8;

            try
            {
                //Now scan every file in the list and add it onto the fs
                for (int fileIndex = 0; fileIndex < inputFiles.Length; fileIndex++)
                {
                    inputRIFFs[fileIndex] = WaveChunkRIFF.FromFile(inputFiles[fileIndex]);

                    if (inputRIFFs[fileIndex] == null)
                    {
                        throw new ElementsException(string.Format("Bad Wave File {0}", inputFiles[fileIndex]));
                    }

                    if (inputRIFFs[fileIndex].WaveChunkFmt == null)
                    {
                        throw new ElementsException(string.Format("Cant Find Fmt Chunk in File {0}", inputFiles[fileIndex]));
                    }

                    if (inputRIFFs[fileIndex].WaveChunkData == null)
                    {
                        throw new ElementsException(string.Format("Cant Find Data Chunk in File {0}", inputFiles[fileIndex]));
                    }

                    if (firstFileRIFF.WaveChunkFmt.AverageBytesPerSecond != inputRIFFs[fileIndex].WaveChunkFmt.AverageBytesPerSecond ||
                        firstFileRIFF.WaveChunkFmt.BlockAlign != inputRIFFs[fileIndex].WaveChunkFmt.BlockAlign ||
                        firstFileRIFF.WaveChunkFmt.CompressionCode != inputRIFFs[fileIndex].WaveChunkFmt.CompressionCode ||
                        firstFileRIFF.WaveChunkFmt.NumberOfChannels != inputRIFFs[fileIndex].WaveChunkFmt.NumberOfChannels ||
                        firstFileRIFF.WaveChunkFmt.SampleRate != inputRIFFs[fileIndex].WaveChunkFmt.SampleRate ||
                        firstFileRIFF.WaveChunkFmt.SignificantBitsPerSample != inputRIFFs[fileIndex].WaveChunkFmt.SignificantBitsPerSample
                        )
                    {
                        throw new ElementsException(string.Format("Wave File Format in file {0} is not the same as the first file!", inputFiles[fileIndex]));
                    }

                    FileStream newfs = new FileStream(inputFiles[fileIndex], FileMode.Open, FileAccess.Read, FileShare.Read);
                    BinaryReader br = new BinaryReader(newfs);

                    try
                    {
                        br.BaseStream.Position = inputRIFFs[fileIndex].WaveChunkData.FilePosition + 8;

                        uint fileLength = inputRIFFs[fileIndex].WaveChunkData.ChunkDataSize;
                        while (fileLength > 0)
                        {
                            byte[] buff = null;
                            if (fileLength < 262144)
                            {
                                buff = br.ReadBytes((int)fileLength);
                                fileLength -= fileLength;
                            }
                            else
                            {
                                buff = br.ReadBytes(262144);
                                fileLength -= 262144;
                            }
                            bw.Write(buff);
                        }
                    }
                    finally
                    {
                        br.Close();
                        newfs.Close();
                    }

                    firstFileRIFF.ChunkDataSize += inputRIFFs[fileIndex].WaveChunkData.ChunkDataSize;
                    firstFileRIFF.WaveChunkData.ChunkDataSize += inputRIFFs[fileIndex].WaveChunkData.ChunkDataSize;
                }

                //Finally, write the new headers
                fs.Position = firstFileRIFF.FilePosition;
                firstFileRIFF.Write(bw);

                fs.Position = firstFileRIFF.WaveChunkData.FilePosition;
                firstFileRIFF.WaveChunkData.Write(bw);

                successfulCompletion = true;
            }
            finally
            {
                bw.Close();
                fs.Close();

                //On error, we delete the file
                if (!successfulCompletion)
                {
                    try
                    {
                        File.Delete(outputFile);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// returns any comment information attached to the specified wave file.
        /// The comment will be placed in a RIFF LIST structure named INFO and an
        /// ICMT structure
        /// </summary>
        /// <param name="filename">the wave file to get the comment from</param>
        /// <returns></returns>
        public static string WaveGetComment(string filename)
        {
            string comment;

            WaveChunkRIFF RIFFChunk = WaveChunkRIFF.FromFile(filename);

            if (RIFFChunk == null)
            {
                throw new ElementsException(string.Format("Bad Wave File {0}", filename));
            }

            if (RIFFChunk.WaveChunkFmt == null)
            {
                throw new ElementsException(string.Format("Cant Find Fmt Chunk in File {0}", filename));
            }

            if (RIFFChunk.WaveChunkData == null)
            {
                throw new ElementsException(string.Format("Cant Find Data Chunk in File {0}", filename));
            }

            if (RIFFChunk.WaveChunkList == null)
            {
                throw new ElementsException(string.Format("Cant Find List Chunk in File {0}", filename));
            }

            if (!string.IsNullOrEmpty(RIFFChunk.WaveChunkList.Comment))
            {
                comment = RIFFChunk.WaveChunkList.Comment;
            }
            else
            {
                throw new ElementsException(string.Format("Cant Find Comment Information in File {0}", filename));
            }

            return comment;
        }

        /// <summary>
        /// Creates a RIFF chunk of type LIST with a comment and writes the contents to a wave file.
        /// If the wave file already has a list chunk, the old LIST chunk will be replaced by the new
        /// one.
        /// this function can be used to embed any comment information within the wave file.
        /// </summary>
        /// <param name="filename">The wave file to be updated</param>
        /// <param name="comment">Information to be embedded</param>
        public static void WaveWriteComment(string filename, string comment)
        {
            FileStream fsRead = new FileStream(filename, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fsRead);

            string filenameIn = filename + DateTime.Now.Ticks;
            string filenameBak = filename + ".BAK";

            //This is the new file that will be created that will contain the comment
            //we'll write this file and then delete the old file and copy this on top
            //of the old file

            FileStream fsWrite = new FileStream(filenameIn, FileMode.Create, FileAccess.Write, FileShare.None);
            BinaryWriter bw = new BinaryWriter(fsWrite);

            bool successfullCompletion = false;

            try
            {
                //This algorithm creates a list chunk with a comment and then finds the
                //existing "list" chunk, if it exists, and writes the rest of the file
                //after the data chunk.
                //

                //Calculate Byte allignment
                uint comment_size = (uint)System.Text.Encoding.UTF8.GetByteCount(comment);

                if (comment_size % 2 != 0)
                {
                    comment_size++;
                    comment = comment + '\0';
                }

                //List Chunk size anwyay
                uint chunkSize = comment_size + 4 + 4 + 4;

                byte[] buf = null;

                //Parse through the RIFF chunk
                WaveChunkRIFF RIFFChunk = (WaveChunkRIFF)WaveChunk.FromBinaryReader(br);

                //We'll want to end the RIFF chunk at the end of the data chunk
                long endOfDataOffset = RIFFChunk.WaveChunkData.FilePosition;

                //Reset the file position so we can copy over the whole file
                br.BaseStream.Position = 8;

                //Now calculate how big the riff size is.  We'll take everything we've parsed
                //minus the old list chunk and then add on the new chunk and size information
                uint riffSize = RIFFChunk.ChunkDataSize + chunkSize + 8;

                long nLen = br.BaseStream.Length;

                //This means that we previously had a chunk that we kept at the beginning of the file
                if (RIFFChunk.WaveChunkList != null && RIFFChunk.WaveChunkList.FilePosition <= RIFFChunk.WaveChunkData.FilePosition)
                {
                    //Now read everything up until right before that Chunk
                    buf = br.ReadBytes((int)RIFFChunk.WaveChunkList.FilePosition - 8);

                    //Move the position to the end of the Chunk Tag
                    br.BaseStream.Position = RIFFChunk.WaveChunkData.FilePosition;

                    //deduct that size of the list chunk
                    riffSize -= RIFFChunk.WaveChunkList.ChunkDataSize + 8;
                }
                //In this case we did not have a list chunk
                else if (RIFFChunk.WaveChunkList == null)
                {
                    //Read everything up until right before the data chunk and use it over as a list chunk
                    buf = br.ReadBytes((int)endOfDataOffset - 8);
                }
                //In this case, the chunk was at the end of the file and thus we left it off
                else
                {
                    //Read everything up until right before the data chunk and copy it over.
                    //this implies that we're moving the data chunk, so we need to read that
                    //in its entirety and tack it on the end
                    buf = br.ReadBytes((int)endOfDataOffset - 8);
                    nLen = RIFFChunk.WaveChunkList.FilePosition - endOfDataOffset;
                    riffSize = (uint)(buf.Length + nLen) + chunkSize + 8;
                }

                //Write new RIFF size plus contents
                bw.Write(WaveChunkRIFF.RIFF);
                bw.Write(riffSize);
                bw.Write(buf);

                //Write new LIST chunk
                bw.Write(WaveChunkList.LIST);
                bw.Write(chunkSize);
                bw.Write(WaveChunkList.INFO);
                bw.Write(WaveChunkList.ICMT);
                bw.Write(comment_size);
                bw.Write(comment.ToCharArray());

                //Finally, write the rest of the file
                while (nLen > 0)
                {
                    if (nLen < 262144)
                    {
                        buf = br.ReadBytes((int)nLen);
                        nLen -= nLen;
                    }
                    else
                    {
                        buf = br.ReadBytes(262144);
                        nLen -= 262144;
                    }

                    bw.Write(buf);
                }

                successfullCompletion = true;
            }
            finally
            {
                //Close the file resources
                try
                {
                    br.Close();
                    fsWrite.Close();
                    bw.Close();
                }
                catch
                {
                }

                //If we succeeded, copy the new file over the old file

                if (successfullCompletion)
                {
                    try
                    {
                        File.Replace(filenameIn, filename, filenameBak);
                    }
                    catch
                    {
                        File.Delete(filenameIn);
                        throw;
                    }
                }

                //Delete the backup file
                if (File.Exists(filenameBak))
                {
                    try
                    {
                        File.Delete(filenameBak);
                    }
                    catch
                    {
                    }
                }
            }



        }

        /// <summary>
        /// Given an input wave file and a list of indicies in a vap file,
        /// this function adds onto the base file the wave data for each
        /// vap file listed.
        /// 
        /// The Fmt entries in both files must match.
        /// </summary>
        /// <param name="baseFile">The Wave file to concat onto</param>
        /// <param name="vapFile">The Vap file to get the wave information from</param>
        /// <param name="vapIndicies">The indicies of the vap where the wave information is</param>
        public static void AppendFromVap(string baseFile, string vapFile, int[] vapIndicies)
        {

            if (vapFile == null)
            {
                throw new ElementsException("You must specify a vap file!");
            }

            if (baseFile == null)
            {
                throw new ElementsException("You must specify an output file!");
            }

            if (vapIndicies == null || vapIndicies.Length == 0)
            {
                throw new ElementsException("You must specify at least one vap index!");
            }


            WaveChunkRIFF baseRIFF = WaveChunkRIFF.FromFile(baseFile);

            //Preliminary Error Checking
            
            if (baseRIFF == null)
            {
                throw new ElementsException(string.Format("Bad Wave File {0}", baseFile));
            }

            if (baseRIFF.WaveChunkFmt == null)
            {
                throw new ElementsException(string.Format("Cant Find Fmt Chunk in File {0}", baseFile));
            }

            if (baseRIFF.WaveChunkData == null)
            {
                throw new ElementsException(string.Format("Cant Find Data Chunk in File {0}", baseFile));
            }


            FileStream fs = new FileStream(baseFile, FileMode.Open, FileAccess.Write, FileShare.None);
            BinaryWriter bw = new BinaryWriter(fs);

            try
            {
                fs.Position = baseRIFF.WaveChunkData.FilePosition + baseRIFF.WaveChunkData.ChunkDataSize + 8;        //Seek to end of data structure

                if (fs.Position > fs.Length)
                {
                    fs.Position = fs.Length;
                }

                //Open the vap file
                VapStream vapFS = new VapStream(vapFile, vapIndicies);

                uint totalReadLength = 0;
                try
                {
                    byte[] buffer = new byte[262144];
                    int nRead = 0;

                    do
                    {
                        nRead = vapFS.Read(buffer, 0, 262144);

                        if (nRead == 0)
                            break;

                        totalReadLength += (uint)nRead;

                        bw.Write(buffer, 0, nRead);

                    } while (nRead >= 262144);
                    
                }
                finally
                {
                    vapFS.Close();
                }

                baseRIFF.ChunkDataSize += totalReadLength;
                baseRIFF.WaveChunkData.ChunkDataSize += totalReadLength;

                fs.Position = baseRIFF.FilePosition;
                baseRIFF.Write(bw);

                fs.Position = baseRIFF.WaveChunkData.FilePosition;
                baseRIFF.WaveChunkData.Write(bw);
            }
            finally
            {
                bw.Close();
                fs.Close();
            }
        }
		#endregion

	}
}
