/*
 * Provides shared helpers for the voice library: a read-only stream that joins selected audio
 * segments from an indexed prompt file, a versioned binary record of server resource counts,
 * thread-pool tuning from application settings, the library's exception types, HTTP digest hash
 * calculations, and call-analysis constants and parameters. The stream keeps a cursor across
 * calls. Its constructor or PrepareNewStream positions it on the first usable segment, and each
 * Read drains that segment and then moves on through the remaining requested indices. ServerInfo's
 * Serialize and DeSerialize must keep the same field order. The remaining types stand on their
 * own.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace VoiceElements.Common
{
	#region Internal Classes
	
	// Class used by Vap.cs for custom vap filtering
	//
	internal class VapStream : System.IO.Stream
	{
		/// <summary>
		/// One log shared by every VapStream instance; it records the header values, each skipped
		/// entry and any ElementsException caught in Read.
		/// </summary>
		static public Log Log = new Log("VapStream.log");

		/// <summary>
		/// The open prompt file; Close closes it, so the stream owns it.
		/// </summary>
		System.IO.Stream m_Stream = null;

		/// <summary>
		/// Index numbers to play, in array order; each is looked up on its own, so an index listed
		/// twice is played twice.
		/// </summary>
		int[] m_Indices = null;

		/// <summary>
		/// Cursor into m_Indices for the segment being read; it stays on that entry until the
		/// entry's bytes run out, so a later Read can resume mid-segment.
		/// </summary>
		int m_CurrentIndex = 0;

		System.IO.BinaryReader m_BinaryReader = null;

		/// <summary>
		/// Set once the last requested segment has been fully read or Read has caught an error;
		/// from then on Read returns 0.
		/// </summary>
		public bool m_EOF = false;

		/// <summary>
		/// Receives the first 100 bytes of a segment so they can be checked for a wave header.
		/// </summary>
		byte[] m_WaveHeader = new byte[100];

		IndexedFileLayout m_IndexedFileLayout = new IndexedFileLayout();

		/// <summary>
		/// The entry being played; its Length is counted down as bytes are handed out, so it also
		/// serves as the bytes left in the segment.
		/// </summary>
		IndexEntryLayout m_IndexEntryLayout = new IndexEntryLayout();

		/// <summary>
		/// Opens the file for shared reading; if no usable segment is found, the file is closed
		/// before the exception is rethrown so the handle is not left open.
		/// </summary>
		public VapStream( string filename, int[] vapIndicies )
		{
			m_Stream = new FileStream(filename,FileMode.Open,FileAccess.Read,FileShare.Read);
			try
			{
				this.PrepareNewStream(m_Stream,vapIndicies);
			}
			catch
			{
				m_Stream.Close();
				throw;
			}
		}

		public override bool CanRead
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Seeking, Length and Position are not supported because the output is a splice of
		/// segments that may be skipped or trimmed, so callers must read sequentially.
		/// </summary>
		public override bool CanSeek
		{
			get
			{
				return false;
			}
		}

		public override bool CanWrite
		{
			get
			{
				return false;
			}
		}

		public override long Length
		{
			get
			{
				throw new ElementsException("The method or operation is not implemented.");
			}
		}

		public override long Position
		{
			get
			{
				throw new ElementsException("The method or operation is not implemented.");
			}
			set
			{
				throw new ElementsException("The method or operation is not implemented.");
			}
		}

		public override void Flush()
		{
			throw new ElementsException("The method or operation is not implemented.");
		}

		public override long Seek(long offset, System.IO.SeekOrigin origin)
		{
			throw new ElementsException("The method or operation is not implemented.");
		}

		public override void SetLength(long value)
		{
			throw new ElementsException("The method or operation is not implemented.");
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new ElementsException("The method or operation is not implemented.");
		}

		/// <summary>
		/// Reads the file header, then walks m_Indices until it finds an entry whose table slot and
		/// data both fit in the file, leaving the stream at that segment's first audio byte and
		/// m_CurrentIndex on it. A null index array fails at the Length check.
		/// </summary>
		public void PrepareNewStream( System.IO.Stream stream, int[] vapIndicies )
		{
			lock (this)
			{
				m_Stream = stream;
				m_BinaryReader = new BinaryReader(m_Stream);

				m_Indices = vapIndicies;

				// The header sits at the very start, whatever position the stream was left at.
				m_Stream.Seek(0,SeekOrigin.Begin);

				// Six Int32 values make a 24-byte header, which is why the entry table starts at
				// byte 24.
				m_IndexedFileLayout.MaxEntries = m_BinaryReader.ReadInt32();
				m_IndexedFileLayout.SamplingRate = m_BinaryReader.ReadInt32();
				m_IndexedFileLayout.PromptsUsed = m_BinaryReader.ReadInt32();
				m_IndexedFileLayout.reserved = m_BinaryReader.ReadInt32();
				m_IndexedFileLayout.BytesUsedInFile = m_BinaryReader.ReadInt32();
				m_IndexedFileLayout.reserved1 = m_BinaryReader.ReadInt32();

				Log.Write("MaxEntries: {0}",m_IndexedFileLayout.MaxEntries);
				Log.Write("SamplingRate: {0}",m_IndexedFileLayout.SamplingRate);
				Log.Write("PromptsUsed: {0}",m_IndexedFileLayout.PromptsUsed);
				Log.Write("BytesUsedInFile: {0}",m_IndexedFileLayout.BytesUsedInFile);

				m_CurrentIndex = 0;

				while (m_CurrentIndex < m_Indices.Length)
				{

					int index = m_Indices[m_CurrentIndex];
	
					// Only indices greater than MaxEntries are rejected here; the next two checks
					// guard against the file length.
					if (index > m_IndexedFileLayout.MaxEntries)
					{
						Log.Write("Vap Index Requested > MaxEntries In Vap File! Skipping Entry.");
						m_CurrentIndex++;
						continue;
					}

					// Each table entry is three Int32 values (12 bytes); for index 3 the entry
					// spans bytes 60 to 71.
					long position = (index * 12) + 24;

					// The whole 12-byte entry must lie inside the file before it is read.
					if ((position+12) > m_Stream.Length)
					{
						Log.Write("Vap Index Requested Is outside of the Vap File! Skipping Entry.");
						m_CurrentIndex++;
						continue;
					}

					
					m_Stream.Seek(position,System.IO.SeekOrigin.Begin);

					m_IndexEntryLayout.Offset = m_BinaryReader.ReadInt32();
					m_IndexEntryLayout.Length = m_BinaryReader.ReadInt32();
					m_IndexEntryLayout.CommentOffset = m_BinaryReader.ReadInt32();

					// The audio segment the entry points to must also end within the file, or the
					// entry is skipped.
					if ((m_IndexEntryLayout.Offset + m_IndexEntryLayout.Length) > m_Stream.Length)
					{
						Log.Write("Vap Index Segment Is outside of the Vap File! Skipping Entry.");
						m_CurrentIndex++;
						continue;
					}

					m_Stream.Seek(m_IndexEntryLayout.Offset,SeekOrigin.Begin);

					// Only segments longer than 100 bytes are checked for an embedded wave header;
					// shorter ones are played from their raw offset.
					if (m_IndexEntryLayout.Length > 100)
					{
						long tell = m_Stream.Position;
						
						// This read moves the stream position, which is why the stream seeks back
						// once the header check is done.
						m_Stream.Read(m_WaveHeader,0,100);
						
						if (BitConverter.ToUInt32(m_WaveHeader,0) == WaveChunkRIFF.RIFF)
						{
							// The scan stops at 92 so the four-byte size after a chunk id stays
							// inside the 100-byte buffer. If the data chunk id is found at 36,
							// Offset grows by 44 and Length becomes the 32-bit size stored at
							// bytes 40 to 43.
							for (int scan=0;scan<=m_WaveHeader.Length - 8;scan++)
							{
								if (BitConverter.ToUInt32(m_WaveHeader,scan) == WaveChunkData.DATA)
								{
									UInt32 NewLength = BitConverter.ToUInt32(m_WaveHeader,scan+4);
									m_IndexEntryLayout.Offset += scan + 8;
									m_IndexEntryLayout.Length = (int) NewLength;
									break;
								}
							}
						}

						// Positions on the audio start: the original offset when no RIFF header or
						// data chunk is found, otherwise just past the data chunk's id and size.
						m_Stream.Seek(m_IndexEntryLayout.Offset,SeekOrigin.Begin);
					}

					// Stops at the first usable entry; Read's first pass uses it without looking
					// it up again.
					return;

				}

				// Reached when the index array is empty or every entry was skipped.
				throw new ElementsException("No valid indicies were found in the vap file.");
			}
		}
		
		/// <summary>
		/// Copies up to count bytes, finishing the current segment and then opening later entries
		/// until the buffer is full or the last entry ends. The byte total is built from the counts
		/// passed to the underlying reads, and segment lengths are reduced by the amounts
		/// requested.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			try
			{
			
				int numRead = 0;

				if (m_EOF == true)
				{
					return numRead;
				}

				int remaining = count;

				int offsetPosition = offset;

				// The entry at m_CurrentIndex has already been located, either by PrepareNewStream
				// or by an earlier Read that stopped mid-segment, so the first pass skips the
				// lookup.
				bool firstRound = true;

				// The cursor advances only after the current segment's Length reaches 0 or its
				// entry is skipped.
				for ( ;m_CurrentIndex < m_Indices.Length; m_CurrentIndex++)
				{
				
					if (firstRound)
					{
						// We already performed the actions for this entry find inside of PrepareNewStream().
						// We can skip the seek List handling stuff sense we should already be set to read the first indexes
						// data
						firstRound = false;
					}
					else
					{
						// Same lookup and wave-header trimming as PrepareNewStream. A skipped
						// entry uses continue, so the for loop moves the cursor on.
						int index = m_Indices[m_CurrentIndex];
	
						if (index > m_IndexedFileLayout.MaxEntries)
						{
							Log.Write("Vap Index Requested > MaxEntries In Vap File! Skipping Entry.");
							continue;
						}

						long position = (index * 12) + 24;

						if ((position+12) > m_Stream.Length)
						{
							Log.Write("Vap Index Requested Is outside of the Vap File! Skipping Entry.");
							continue;
						}

					
						m_Stream.Seek(position,System.IO.SeekOrigin.Begin);

						m_IndexEntryLayout.Offset = m_BinaryReader.ReadInt32();
						m_IndexEntryLayout.Length = m_BinaryReader.ReadInt32();
						m_IndexEntryLayout.CommentOffset = m_BinaryReader.ReadInt32();

						if ((m_IndexEntryLayout.Offset + m_IndexEntryLayout.Length) > m_Stream.Length)
						{
							Log.Write("Vap Index Segment Is outside of the Vap File! Skipping Entry.");
							continue;
						}

						m_Stream.Seek(m_IndexEntryLayout.Offset,SeekOrigin.Begin);

						if (m_IndexEntryLayout.Length > 100)
						{

							long tell = m_Stream.Position;
						
							m_Stream.Read(m_WaveHeader,0,100);
						
							if (BitConverter.ToUInt32(m_WaveHeader,0) == WaveChunkRIFF.RIFF)
							{
								for (int scan=0;scan<=m_WaveHeader.Length - 8;scan++)
								{
									if (BitConverter.ToUInt32(m_WaveHeader,scan) == WaveChunkData.DATA)
									{
										UInt32 NewLength = BitConverter.ToUInt32(m_WaveHeader,scan+4);
										m_IndexEntryLayout.Offset += scan + 8;
										m_IndexEntryLayout.Length = (int) NewLength;
										break;
									}
								}
							}
						
							m_Stream.Seek(m_IndexEntryLayout.Offset,SeekOrigin.Begin);

						}

					}

					// Try Read
					//
					while (m_IndexEntryLayout.Length > 0)
					{

						// Segment holds more than the caller wants. For example, with 10000 bytes
						// left and count 4096, the call returns 4096, leaves 5904, and keeps the
						// cursor on this entry.
						if (m_IndexEntryLayout.Length > remaining )
						{

							numRead += m_Stream.Read(buffer,offsetPosition,remaining);
							m_IndexEntryLayout.Length -= remaining;
							return numRead;

						}
						else if (m_IndexEntryLayout.Length == remaining )
						{

							// Exact fit. If this is not the last entry, the next Read's first pass
							// sees Length 0, skips the copy loop, and lets the for loop move to
							// and look up the next entry.
							numRead += m_Stream.Read(buffer,offsetPosition,remaining);
							m_IndexEntryLayout.Length = 0;

							if (m_CurrentIndex == m_Indices.Length - 1)
							{
								// We are done.
								m_EOF = true;
							}

							return numRead;
					
						}
						else
						{

							// Segment is smaller than the request. For example, with count 4096
							// and 1000 bytes left, the 1000 bytes are copied, 3096 stay wanted,
							// and the loop goes on to the next entry.
							int segmentRead = m_Stream.Read(buffer,offsetPosition,m_IndexEntryLayout.Length);
							numRead += segmentRead;
							offsetPosition += segmentRead;
							remaining -= segmentRead;
							m_IndexEntryLayout.Length = 0;

							if (m_CurrentIndex == m_Indices.Length - 1)
							{
								// We are done.
								m_EOF = true;
								return numRead;
							}

						}
					
					}

				}

				// If we get here we are out of data to return (should never happen) but play it safe
				m_EOF = true;

				// Reached when the remaining entries are all skipped, so a partial count may be
				// returned along with end of stream.
				return numRead;

			}
			catch (ElementsException ex)
			{
				// Only ElementsException and its subclasses are caught and logged; other
				// exceptions, such as I/O errors, propagate to the caller.
				Log.WriteException(ex,"VapStream::Read()");
			}

			m_EOF = true;
			return 0;

		}

		/// <summary>
		/// Closes the file before the base stream's own close logic runs.
		/// </summary>
		public override void Close()
		{
			m_Stream.Close();

			base.Close ();
		}

	}

	#endregion




	// Server parameters available to the client.
	//
	public class ServerInfo
	{
		public string ServerName
		{
			get
			{
				return m_ServerName;
			}
			set
			{
				m_ServerName = value;
			}
		}
		public int AnalogChannelCount
		{
			get
			{
				return m_AnalogChannelCount;
			}
			set
			{
				m_AnalogChannelCount = value;
			}
		}
		public int DigitalChannelCount
		{
			get
			{
				return m_DigitalChannelCount;
			}
			set
			{
				m_DigitalChannelCount = value;
			}
		}
		public int MsiChannelCount
		{
			get
			{
				return m_MsiChannelCount;
			}
			set
			{
				m_MsiChannelCount = value;
			}
		}
		public int SipChannelCount
		{
			get
			{
				return m_SipChannelCount;
			}
			set
			{
				m_SipChannelCount = value;
			}
		}
		public int T1ChannelCount
		{
			get
			{
				return m_T1ChannelCount;
			}
			set
			{
				m_T1ChannelCount = value;
			}
		}
		public int ConferenceResourceCount
		{
			get
			{
				return m_ConferenceResourceCount;
			}
			set
			{
				m_ConferenceResourceCount = value;
			}
		}
		public int FaxResourceCount
		{
			get
			{
				return m_FaxResourceCount;
			}
			set
			{
				m_FaxResourceCount = value;
			}
		}
		public int VoiceResourceCount
		{
			get
			{
				return m_VoiceResourceCount;
			}
			set
			{
				m_VoiceResourceCount = value;
			}
		}

		/// <summary>
		/// Mirrors Serialize. If the stored version is below 1, nothing after it is read and every
		/// field keeps its default: a null name and zero counts.
		/// </summary>
		public static ServerInfo DeSerialize(BinaryReader br)
		{
			ServerInfo info = new ServerInfo();
			int version = br.ReadInt32();
			if (version >= 1)
			{
				// A true flag means the writer had a null name, so no string follows and
				// ServerName stays null.
				bool serverNameEmpty = br.ReadBoolean();
				if (!serverNameEmpty)
				{
					info.m_ServerName = br.ReadString();
				}
				info.m_AnalogChannelCount = br.ReadInt32();
				info.m_DigitalChannelCount = br.ReadInt32();
				info.m_MsiChannelCount = br.ReadInt32();
				info.m_SipChannelCount = br.ReadInt32();
				info.m_T1ChannelCount = br.ReadInt32();
				info.m_ConferenceResourceCount = br.ReadInt32();
				info.m_FaxResourceCount = br.ReadInt32();
				info.m_VoiceResourceCount = br.ReadInt32();
			}
			return info;
		}
		/// <summary>
		/// Writes the version constant first, then a null-name flag, the name when present, and the
		/// eight counts in the order DeSerialize reads them.
		/// </summary>
		public void Serialize(BinaryWriter bw)
		{
			bw.Write(m_Version);
			// An empty string is written with a false flag and comes back as an empty string, not
			// null.
			if (m_ServerName == null)
			{
				bw.Write(true);
			}
			else
			{
				bw.Write(false);
				bw.Write(m_ServerName);
			}
			bw.Write(m_AnalogChannelCount);
			bw.Write(m_DigitalChannelCount);
			bw.Write(m_MsiChannelCount);
			bw.Write(m_SipChannelCount);
			bw.Write(m_T1ChannelCount);
			bw.Write(m_ConferenceResourceCount);
			bw.Write(m_FaxResourceCount);
			bw.Write(m_VoiceResourceCount);
		}

		private const int m_Version = 1;
		private string m_ServerName;

		private int m_AnalogChannelCount;
		private int m_DigitalChannelCount;
		private int m_MsiChannelCount;
		private int m_SipChannelCount;
		private int m_T1ChannelCount;

		private int m_ConferenceResourceCount;
		private int m_FaxResourceCount;
		private int m_VoiceResourceCount;
	}


	// Tweak thread pool settings for responsiveness and work load
	//
	public class ThreadPoolConfig
	{
		/// <summary>
		/// Only raises the pool's limits to the configured values and never lowers them. Each
		/// change is logged with the values the pool reports afterward.
		/// </summary>
		public static void Configure(Log log)
		{
			int workerThreads;
			int portThreads;
			int minWorkerThreads;
			int minPortThreads;

			System.Threading.ThreadPool.GetMaxThreads(out workerThreads, out portThreads);
			log.Write("ThreadPool MaxThreads: {0} - {1}", workerThreads, portThreads);
			System.Threading.ThreadPool.GetMinThreads(out minWorkerThreads, out minPortThreads);
			log.Write("ThreadPool MinThreads: {0} - {1}", minWorkerThreads, minPortThreads);

			// The maximum is raised before the minimum, so a larger configured minimum is not
			// turned down for exceeding the old maximum.
			if (workerThreads < Properties.Settings.Default.ThreadPoolMax)
			{
				workerThreads = Properties.Settings.Default.ThreadPoolMax;
				// Keeps the current completion-port limit and changes only the worker count.
				System.Threading.ThreadPool.SetMaxThreads(workerThreads, portThreads);
				// Reading the limits back logs what the pool actually holds, which stays unchanged
				// if the runtime refuses the new value.
				System.Threading.ThreadPool.GetMaxThreads(out workerThreads, out portThreads);
				log.Write("ThreadPool MaxThreads Set: {0} - {1}", workerThreads, portThreads);
			}

			if (minWorkerThreads < Properties.Settings.Default.ThreadPoolMin)
			{
				minWorkerThreads = Properties.Settings.Default.ThreadPoolMin;
				System.Threading.ThreadPool.SetMinThreads(minWorkerThreads, minPortThreads);
				System.Threading.ThreadPool.GetMinThreads(out minWorkerThreads, out minPortThreads);
				log.Write("ThreadPool MinThreads Set: {0} - {1}", minWorkerThreads, minPortThreads);
			}
		}
	}


	// Support for exceptions beyond base class
	//
	#region Exception Classes
	
	[Serializable]
	public class ElementsException : System.Exception
	{
		public ElementsException() : base()
		{
		}
		public ElementsException(string message) : base(message)
		{
		}
		/// <summary>
		/// Needed so the [Serializable] exception can be rebuilt when it is deserialized.
		/// </summary>
		protected ElementsException(
			System.Runtime.Serialization.SerializationInfo si,
			System.Runtime.Serialization.StreamingContext context) 
			: base (si, context)
		{
		}
	}
	
	[Serializable]
	public class HangupException : ElementsException 
	{
		/// <summary>
		/// Derives from ElementsException, so any handler for ElementsException, such as the one in
		/// VapStream.Read, also catches hangups.
		/// </summary>
		public HangupException() : base()
		{
		}
		public HangupException(string message) : base(message)
		{
		}
		protected HangupException(
			System.Runtime.Serialization.SerializationInfo si,
			System.Runtime.Serialization.StreamingContext context) 
			: base (si, context)
		{
		}
	}
	
	[Serializable]
	public class AuthorizationException : ElementsException 
	{
		public AuthorizationException() : base()
		{
		}
		public AuthorizationException(string message) : base(message)
		{
		}
		protected AuthorizationException(
			System.Runtime.Serialization.SerializationInfo si,
			System.Runtime.Serialization.StreamingContext context) 
			: base (si, context)
		{
		}
	}

	#endregion


	// Implements HTTPAuthentication Requirements
	//
	#region HTTPAuthentication

	public class Digest
	{

		private Digest()
		{
            // Collection of static methods, no instantiation neeed
		}
		
		/// <summary>
		/// Returns lowercase hex of MD5("user:realm:password"). For the "md5-sess" algorithm,
		/// matched without regard to case, that value is hashed again with the server and client
		/// nonces. A null alg fails at ToLower.
		/// </summary>
		public static string DigestCalcHA1(
			string alg,
			string userName,
			string realm,
			string password,
			string nonce,
			string cNonce
			)
		{
			string ha1;
			string h;

			h = userName + ":" + realm + ":" + password;
			ha1 = GetHash(h);
			
			if (alg.ToLower() == "md5-sess")
			{
				h = ha1 + ":" + nonce + ":" + cNonce;
				ha1 = GetHash(h);
			}
			return ha1;
		}		


		/// <summary>
		/// Builds HA2 from the method and URI, adding the entity hash for "auth-int". It then
		/// hashes "HA1:nonce:HA2", or "HA1:nonce:nc:cnonce:qop:HA2" when qop is non-empty, and
		/// returns the lowercase hex digest.
		/// </summary>
		public static string DigestCalcResponse
			(
			string ha1,
			string nonce,						// nonce from server
			string nonceCount,					// 8 hex digits
			string cNonce,						// client nonce
			string qop,							// qop-value: "", "auth", "auth-int"
			string method,						// method from the request
			string digestUri,					// "digest-uri-value" from the request
			string hEntity						// H(entity body) if qop="auth-int"
			)
		{
			string response;
		
		
			string a2 = method + ":" + digestUri;
			if (qop.ToLower() == "auth-int")
			{
				a2 = a2 + ":" + hEntity;
			}
			
			string ha2 = GetHash(a2);
			
			string h = ha1 + ":" + nonce + ":";

			// An empty qop gives the shorter form without the nonce count and client nonce.
			if (qop.Length > 0)
			{
				h = h + nonceCount + ":" + cNonce + ":" + qop + ":";
			}
			
			h = h + ha2;
			
			response = GetHash(h);
			
			return response;
		}		

		/// <summary>
		/// Encodes the string as ASCII, so characters outside ASCII become '?'. The MD5 bytes are
		/// then turned into hex without separators: BitConverter gives "0A-FF-…", which becomes
		/// "0aff…", always 32 characters.
		/// </summary>
		private static string GetHash(string strIn)
		{
			Encoding ascii = Encoding.ASCII;
			System.Security.Cryptography.MD5 hash = new System.Security.Cryptography.MD5CryptoServiceProvider();
			byte[] bstrin = ascii.GetBytes(strIn);
			byte[] bhash  = hash.ComputeHash(bstrin);
			string strOut = BitConverter.ToString(bhash);
		
			strOut = strOut.Replace("-","");
			strOut = strOut.ToLower();
			return strOut;
		}

	}

	#endregion


	#region Call Analysis Classes


	public class CallAnalysis
	{
		/// <summary>
		/// Exposed as a plain constant next to the enums below.
		/// </summary>
		public const int DX_CALLP = 1;
	
		public enum AnalysisErrors
		{
			CR_MEMERR = 0x0001,
			CR_TMOUTON = 0x0002,
			CR_TMOUTOFF = 0x0003,
			CR_UNEXPTN = 0x0004,
			CR_MXFRQERR = 0x0005,
			CR_UPFRQERR = 0x0006,
			CR_LGTUERR = 0x0007,
			CR_OVRLPERR = 0x0008,
		}
		public enum AnalysisMode
		{
			/// <summary>
			/// Later members count up from 1, so DX_OPTDIS is 2 and DX_PAMDOPTEN is 8.
			/// </summary>
			DX_OPTEN = 0x0001,
			DX_OPTDIS,
			DX_OPTNOCON,
			DX_PVDENABLE,
			DX_PVDOPTEN,
			DX_PVDOPTNOCON,
			DX_PAMDENABLE,
			DX_PAMDOPTEN,
		}
		public enum AnalysisTerminationType
		{
			CR_BUSY		= 0x0007,		/* busy tone detected */
			CR_NOANS	= 0x0008,		/* no answer, timeout */
			CR_NORB		= 0x0009,		/* no ringback detected */
			CR_CNCT		= 0x000A,		/* fax/voice/modem connect tone */
			CR_CEPT		= 0x000B,		/* CEPT tone detected */
			CR_STOPD	= 0x000C,		/* for ATDX_STOPD(chan) != 0 */
			CR_NODIALTONE = 0x0011,		/* no dialtone detected before dialling */
			CR_FAXTONE	= 0x0012,		/* fax tone detected */
			CR_ERROR	= 0x0100		/* other analysis error */
		}
		internal enum AnalysisTones
		{   
			/// <summary>
			/// TID_FIRST and TID_LAST bound the range 250 to 259. Several names below are aliases
			/// that share one value, such as 260 for both SIT no-circuit names.
			/// </summary>
			TID_FIRST = 250,	// allows use of globals outside this range
			TID_DIAL_LCL 		= 250,  /* Local Dialtone for Germany */
			TID_DIAL_INTL 		= 251,  /* International Dialtone for Germany */
			TID_DIAL_XTRA 		= 252,  /* Additional Dialtone for Germany */
			TID_BUSY1 			= 253,  /* Busy Tone 1 (475 Hz) for Germany */
			TID_RNGBK1 			= 254,  /* Ringback Tone 1 (425 Hz) for Germany  */
			TID_BUSY2 			= 255,  /* Busy Tone 2 (425 Hz) for Germany  */
			TID_RNGBK2 			= 256,  /* Ringback Tone 2 (475 Hz) for Germany */
			TID_DISCONNECT		= 257,  /* Disconnect for Germany */
			TID_FAX1			= 258,	/* Fax 1 for Germany */	
			TID_FAX2			= 259,	/* Fax 2 for Germany */
			TID_LAST = 259,		                                  
			TID_SIT_NC 			= 260,  /* SIT No Circuit */
			TID_SIT_NO_CIRCUIT 	= 260,  /* SIT No Circuit */
			TID_SIT_IC 			= 261,  /* SIT Operator Intercept for Germany */
			TID_SIT_OPERATOR_INTERCEPT=261,/* SIT Operator Intercept for Germany */
			TID_SIT_VC 			= 262,  /* SIT Vacant Circuit for Germany and New Zealand */
			TID_SIT_VACANT_CIRCUIT 	= 262,  /* SIT Vacant Circuit for Germany and New Zealand */
			TID_SIT_RO 			= 263,  /* SIT Reorder Tone for Germany and New Zealand */
			TID_SIT_REORDER_TONE  	= 263,  /* SIT Reorder Tone for Germany and New Zealand */
			TID_SIT_ANY 		= 264,	/* wildcard */
			TID_SIT_NC_INTERLATA  			= 265,  /* SIT No Circuit for InterLATA */
			TID_SIT_NO_CIRCUIT_INTERLATA  	= 265,  /* SIT No Circuit for InterLATA */
			TID_SIT_RO_INTERLATA  			= 266,  /* SIT Reorder Tone for InterLATA */
			TID_SIT_REORDER_TONE_INTERLATA 	= 266,  /* SIT Reorder Tone for InterLATA */
			TID_SIT_IO 			= 267,  /* SIT Ineffective other for USA and South Africa */
			TID_SIT_INEFFECTIVE_OTHER = 267,  /* SIT Ineffective other for USA and South Africa */
			TID_CUSTOM_SIT1 	= 268,  /* Custom SIT Frequencies 1 */
			TID_CUSTOM_SIT2 	= 269,  /* Custom SIT Frequencies 2 */
			TID_CUSTOM_SIT3 	= 270,  /* Custom SIT Frequencies 3 */
			TID_CUSTOM_SIT4 	= 271,  /* Custom SIT Frequencies 4 */
			TID_CUSTOM_SIT5 	= 272,  /* Custom SIT Frequencies 5 */
			TID_CUSTOM_SIT6 	= 273,  /* Custom SIT Frequencies 6 */
			TID_CUSTOM_SIT7 	= 274,  /* Custom SIT Frequencies 7 */
			TID_CUSTOM_SIT8 	= 275,  /* Custom SIT Frequencies 8 */
			TID_CUSTOM_SIT9 	= 276,  /* Custom SIT Frequencies 9 */
			TID_CUSTOM_SIT10 	= 277,  /* Custom SIT Frequencies 10 */
			TID_CUSTOM_SIT11 	= 278,  /* Custom SIT Frequencies 11 */
			TID_CUSTOM_SIT12 	= 279,  /* Custom SIT Frequencies 12 */
			TID_CUSTOM_SIT13 	= 280,  /* Custom SIT Frequencies 13 */
			TID_CUSTOM_SIT14 	= 281,  /* Custom SIT Frequencies 14 */
			TID_CUSTOM_SIT15 	= 282,  /* Custom SIT Frequencies 15 */
		}
		public enum ConnectionTypes
		{
			CON_CAD			= 1,		/* Call Discrimination                         */ 		
			CON_LPC			= 2,		/* Levels + Progress + Cadence                 */
			CON_PVD			= 3,		/* Positive Voice Detection - analog stations  */
			CON_PAMD		= 4,		/* Positive Answering Machine Detection        */
			CON_DIGITAL		= 5			/* Digital stations                            */
		}
		public enum PamdTypes
		{
			/// <summary>
			/// PAMD_ACCU and PAMD_ACCURACY share the value 3, and the next value jumps to 11.
			/// </summary>
			PAMD_FULL		= 1,		/* Fastest speed answer detection with less answer accuracy.*/
			PAMD_QUICK		= 2,
			PAMD_ACCU		= 3,
			PAMD_ACCURACY	= 3,		
			PAMD_QUAL1TMP	= 11,		/* Most accurate mode; TDM time spent will varies; is connecton type dependent */
			PAMD_QUAL2TMP	= 12		/* Faster-speed quality answer detection.  Accuracy is affected by noise and telephony facilities. */
		}
	}


	/// <summary>
	/// Serialized to XML through public fields, with each element named the same as its field. The
	/// implicit parameterless constructor lets XmlSerializer create it.
	/// </summary>
	[Serializable()]
	[System.Xml.Serialization.XmlRoot("CallAnalysisParameters")]
	public class CallAnalysisParameters{
		[System.Xml.Serialization.XmlElement("ca_nbrdna")]
		public UInt16 ca_nbrdna;
		[System.Xml.Serialization.XmlElement("ca_stdely")]
		public UInt16 ca_stdely;
		[System.Xml.Serialization.XmlElement("ca_cnosig")]
		public UInt16 ca_cnosig;
		/// <summary>
		/// The only signed 16-bit field; the others are UInt16 apart from the two char fields
		/// below.
		/// </summary>
		[System.Xml.Serialization.XmlElement("ca_lcdly")]
		public Int16 ca_lcdly;
		[System.Xml.Serialization.XmlElement("ca_lcdly1")]
		public UInt16 ca_lcdly1;
		[System.Xml.Serialization.XmlElement("ca_hedge")]
		public UInt16 ca_hedge;
		[System.Xml.Serialization.XmlElement("ca_cnosil")]
		public UInt16 ca_cnosil;
		[System.Xml.Serialization.XmlElement("ca_lo1tola")]
		public UInt16 ca_lo1tola;
		[System.Xml.Serialization.XmlElement("ca_lo1tolb")]
		public UInt16 ca_lo1tolb;
		[System.Xml.Serialization.XmlElement("ca_lo2tola")]
		public UInt16 ca_lo2tola;
		[System.Xml.Serialization.XmlElement("ca_lo2tolb")]
		public UInt16 ca_lo2tolb;
		[System.Xml.Serialization.XmlElement("ca_hi1tola")]
		public UInt16 ca_hi1tola;
		[System.Xml.Serialization.XmlElement("ca_hi1tolb")]
		public UInt16 ca_hi1tolb;
		[System.Xml.Serialization.XmlElement("ca_lo1bmax")]
		public UInt16 ca_lo1bmax;
		[System.Xml.Serialization.XmlElement("ca_lo2bmax")]
		public UInt16 ca_lo2bmax;
		[System.Xml.Serialization.XmlElement("ca_hi1bmax")]
		public UInt16 ca_hi1bmax;
		[System.Xml.Serialization.XmlElement("ca_nsbusy")]
		public UInt16 ca_nsbusy;
		[System.Xml.Serialization.XmlElement("ca_logltch")]
		public UInt16 ca_logltch;
		[System.Xml.Serialization.XmlElement("ca_higltch")]
		public UInt16 ca_higltch;
		[System.Xml.Serialization.XmlElement("ca_lo1rmax")]
		public UInt16 ca_lo1rmax;
		[System.Xml.Serialization.XmlElement("ca_lo2rmin")]
		public UInt16 ca_lo2rmin;
		[System.Xml.Serialization.XmlElement("ca_intflg")]
		public UInt16 ca_intflg;
		[System.Xml.Serialization.XmlElement("ca_intfltr")]
		public UInt16 ca_intfltr;
		/// <summary>
		/// rfu1 to rfu4 carry no logic here and are kept so they appear in the XML like the other
		/// fields.
		/// </summary>
		[System.Xml.Serialization.XmlElement("rfu1")]
		public UInt16 rfu1;
		[System.Xml.Serialization.XmlElement("rfu2")]
		public UInt16 rfu2;
		[System.Xml.Serialization.XmlElement("rfu3")]
		public UInt16 rfu3;
		[System.Xml.Serialization.XmlElement("rfu4")]
		public UInt16 rfu4;
		[System.Xml.Serialization.XmlElement("ca_hisiz")]
		public UInt16 ca_hisiz;
		[System.Xml.Serialization.XmlElement("ca_alowmax")]
		public UInt16 ca_alowmax;
		[System.Xml.Serialization.XmlElement("ca_blowmax")]
		public UInt16 ca_blowmax;
		[System.Xml.Serialization.XmlElement("ca_nbrbeg")]
		public UInt16 ca_nbrbeg;
		[System.Xml.Serialization.XmlElement("ca_hi1ceil")]
		public UInt16 ca_hi1ceil;
		[System.Xml.Serialization.XmlElement("ca_lo1ceil")]
		public UInt16 ca_lo1ceil;
		[System.Xml.Serialization.XmlElement("ca_lowerfrq")]
		public UInt16 ca_lowerfrq;
		[System.Xml.Serialization.XmlElement("ca_upperfrq")]
		public UInt16 ca_upperfrq;
		[System.Xml.Serialization.XmlElement("ca_timefrq")]
		public UInt16 ca_timefrq;
		[System.Xml.Serialization.XmlElement("ca_rejctfrq")]
		public UInt16 ca_rejctfrq;
		[System.Xml.Serialization.XmlElement("ca_maxansr")]
		public UInt16 ca_maxansr;
		[System.Xml.Serialization.XmlElement("ca_ansrdgl")]
		public UInt16 ca_ansrdgl;
		[System.Xml.Serialization.XmlElement("ca_mxtimefrq")]
		public UInt16 ca_mxtimefrq;
		[System.Xml.Serialization.XmlElement("ca_lower2frq")]
		public UInt16 ca_lower2frq;
		[System.Xml.Serialization.XmlElement("ca_upper2frq")]
		public UInt16 ca_upper2frq;
		[System.Xml.Serialization.XmlElement("ca_time2frq")]
		public UInt16 ca_time2frq;
		[System.Xml.Serialization.XmlElement("ca_mxtime2frq")]
		public UInt16 ca_mxtime2frq;
		[System.Xml.Serialization.XmlElement("ca_lower3frq")]
		public UInt16 ca_lower3frq;
		[System.Xml.Serialization.XmlElement("ca_upper3frq")]
		public UInt16 ca_upper3frq;
		[System.Xml.Serialization.XmlElement("ca_time3frq")]
		public UInt16 ca_time3frq;
		[System.Xml.Serialization.XmlElement("ca_mxtime3frq")]
		public UInt16 ca_mxtime3frq;
		[System.Xml.Serialization.XmlElement("ca_dtn_pres")]
		public UInt16 ca_dtn_pres;
		[System.Xml.Serialization.XmlElement("ca_dtn_npres")]
		public UInt16 ca_dtn_npres;
		[System.Xml.Serialization.XmlElement("ca_dtn_deboff")]
		public UInt16 ca_dtn_deboff;
		[System.Xml.Serialization.XmlElement("ca_pamd_failtime")]
		public UInt16 ca_pamd_failtime;
		[System.Xml.Serialization.XmlElement("ca_pamd_minring")]
		public UInt16 ca_pamd_minring;
		/// <summary>
		/// These two fields are char rather than numeric, so they round-trip through XML as single
		/// characters, not 16-bit counts.
		/// </summary>
		[System.Xml.Serialization.XmlElement("ca_pamd_spdval")]
		public char ca_pamd_spdval;
		[System.Xml.Serialization.XmlElement("ca_pamd_qtemp")]
		public char ca_pamd_qtemp;
		[System.Xml.Serialization.XmlElement("ca_noanswer")]
		public UInt16 ca_noanswer;
		[System.Xml.Serialization.XmlElement("ca_maxintering")]
		public UInt16 ca_maxintering;
	}

	#endregion

}
