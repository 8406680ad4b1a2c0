/*
 * Drives a fax resource on a telephony server by sending VPacket request buffers through
 * TelephonyServer and reading the reply packets. Settable properties (subscriber ids, cover page,
 * header text, fax mode) are held locally and packed by SerializePropertiesForInvocation into each
 * Send or Receive request. The reply carries a nested properties packet that
 * DeSerializePropertiesFromReply unpacks into the getter-only results PageCount, FaxResult and
 * PhaseEStatus. Incoming server packets reach ProcessCommand, which routes fax status events
 * through OnFaxStatus to the public FaxStatus event as a client-side FaxStatusEventArgs. Disposing
 * tells the attached ChannelResource to drop this resource before base disposal.
 */
using System;
using VoiceElements.Common;
using VoiceElements.Interface;
using System.Diagnostics;

namespace VoiceElements.Client 
{
	/// <summary>
	/// Summary description for FaxResource.
	/// </summary>
	public class FaxResource : RoutableResource
	{
		/// <summary>
		/// The channel this fax resource is attached to, set through the ChannelResource property;
		/// Dispose dereferences it without a check, so it must be set before disposal.
		/// </summary>
		private ChannelResource m_ChannelResource;
		public event FaxStatus FaxStatus;

		/// <summary>
		/// Mirrors the last value the server acknowledged; the setter stores it only after a
		/// version 1 reply.
		/// </summary>
		private bool m_EnableFaxStatusEvents;
		private string m_CalledSubscriberId;
		/// <summary>
		/// Starts as FileInformation.Empty, so a cover page is optional and serialization can
		/// always read its FileName.
		/// </summary>
		private VoiceElements.Interface.FileInformation m_CoverPage = FileInformation.Empty;
		private string m_HeaderText;
		private string m_TransmittingSubscriberId;

		/// <summary>
		/// These three result fields are filled only from a Send or Receive reply and keep their
		/// previous values until the next one.
		/// </summary>
		private int m_PageCount;
		private FaxResult m_FaxResult;
		private PhaseEStatus m_PhaseEStatus;
		/// <summary>
		/// Written into the properties packet only when the negotiated packet version is 2.
		/// </summary>
		private VoiceElements.Interface.FaxMode m_FaxMode;

		internal FaxResource(TelephonyServer telephonyServer,
							VoiceElements.Interface.TelephonyLinkInfo telephonyLinkInfo) :
							base(telephonyServer, telephonyLinkInfo)
		{
			try
			{
				Log.Write("FaxResource Constructed.");
				// Blocks until connected; a failure is logged and rethrown, so the caller never
				// receives a half-built resource.
				this.WaitForConnection();
				Log.Write("FaxResource Connected.");				
			}
			catch (Exception e)
			{
				Log.Write("FaxResource Constructor Failed: " + e.Message);
				throw e;
			}
		}

		internal override TelephonyLink ConstructLink() 
		{
			// Builds no link object; requests go through the TelephonyServer command helpers, and
			// server events arrive through ProcessCommand.
			return null;
		}

		internal override void WireEvents()
		{
			base.WireEvents();
		}

		internal override void UnwireEvents()
		{
			base.UnwireEvents();
		}

		// called when the user calls Dispose() on us.
		protected internal override void Dispose(bool disposing)
		{
			// Runs before base disposal so the owning channel drops this resource while it is
			// still intact; a null m_ChannelResource throws here.
			this.m_ChannelResource.DropFaxResource();
			
			// call the base class
			base.Dispose (disposing);
		}

		internal ChannelResource ChannelResource
		{
			get
			{
				return this.m_ChannelResource;
			}
			set
			{
				this.m_ChannelResource = value;
			}
		}

		internal void FaxResourceLink_FaxStatus(VoiceElements.Interface.FaxStatusEventArgs e)
		{
			// Marks the interface args as acknowledged before any handler runs, so the reply built
			// from them reports OK even if a subscriber throws.
			e.OK = true;
			try
			{
				// With no subscribers nothing is converted; handler exceptions are logged and
				// swallowed here rather than reaching the reply path.
				if (FaxStatus != null)
				{
					// Converts the interface args into the public FaxStatusEventArgs, whose raw
					// codes become typed enums.
					FaxStatusEventArgs faxStatusEventArgs = new FaxStatusEventArgs(e);
					FaxStatus(this, faxStatusEventArgs);
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex, "FaxResourceLink_FaxStatus");
			}
		}

		internal override WeakClientObject ConstructWeakClientObject()
		{
			return new WeakFaxResource(this);
		}

		protected internal override VPacket ProcessCommand(VPacket command)
		{
			// Only fax status events are handled here; every other packet type falls through to
			// the base class.
			switch (command.PacketType) 
			{
				case "FaxResource.FaxStatus.Event":
					return OnFaxStatus(command);

				default:
					return base.ProcessCommand(command);
			}
		}

		public bool EnableFaxStatusEvents
		{

			get 
			{
				return this.m_EnableFaxStatusEvents;
			}
			set 
			{
				// set the size
				int bufferSize = 1024;
			
				// package up the invocation
				VPacket vPacket = new VPacket(TelephonyLinkInfo.Guid,
					bufferSize, "FaxResource.EnableFaxStatusEvents.Set", 1);

				// The flag is the only payload; the reply is only checked for version 1 and read
				// to its end.
				vPacket.BinaryWriter.Write(value);

				vPacket.DoneWriting();

				// we use TelephonyClient's ExecuteCommandHelper() method
				// to make the invocation
				byte[] vPacketBuffer = TelephonyServer.ExecuteCommandHelper(
					vPacket.Buffer, "FaxResource::EnableFaxStatusEvents()");

				// we got a reply, turn it into a vPacket
				vPacket = VPacket.FromByteArray(vPacketBuffer,
					"FaxResource.EnableFaxStatusEvents.Reply");
			
				// check the packet version
				switch (vPacket.Version)
				{
					case 1:
					
						// we're done reading the vPacket now
						vPacket.DoneReading();

						// The local flag changes only after a successful version 1 reply, so an
						// exception leaves the old value in place.
						m_EnableFaxStatusEvents = value;

						// we are done with this method
						return;

					default: // whoa, wrong packet version from reply
						vPacket.DoneReading();
						throw new Exception
							("FaxResource::EnableFaxStatusEvents() " +
							"Wrong Packet Version Received From Invocation.");
				}
			}
		}

		private void DeSerializePropertiesFromReply(VPacket vPacket)
		{
			// Rejects anything but a version 1 properties reply before reading, because the
			// positional reads below depend on that exact layout.
			if (vPacket.PacketType != "FaxResource.Properties.Reply")
			{
				throw new VoiceElements.Common.ElementsException
					("FaxResource::DeSerializePropertiesFromReply() " +
					"Wrong Packet Type Received!");
			}

			if (vPacket.Version != 1)
			{
				throw new VoiceElements.Common.ElementsException
					("FaxResource::DeSerializePropertiesFromReply() " +
					"Wrong Packet Version Received!");
			}

			// The read order is fixed: two nullable strings, then page count, fax result and phase
			// E status as 32-bit integers. The reply overwrites both subscriber ids the caller
			// set.
			m_CalledSubscriberId = vPacket.ReadNullableString();
			m_TransmittingSubscriberId =  vPacket.ReadNullableString();

			m_PageCount =  vPacket.BinaryReader.ReadInt32();
			m_FaxResult =  (FaxResult) vPacket.BinaryReader.ReadInt32();
			m_PhaseEStatus =  (PhaseEStatus) vPacket.BinaryReader.ReadInt32();

			vPacket.DoneReading();
		}

		public string CalledSubscriberId
		{
			get 
			{
				return this.m_CalledSubscriberId;
			}
			set 
			{
				this.m_CalledSubscriberId = value;
			}
		
		}

		public string TransmittingSubscriberId
		{
			get 
			{
				return this.m_TransmittingSubscriberId;
			}
			set 
			{
				this.m_TransmittingSubscriberId = value;
			}
		}

		public string CoverPage
		{
			get 
			{
				return this.m_CoverPage.FileName;
			}
			set 
			{
				// Null resets the cover page to FileInformation.Empty.
				if (value == null)
				{
					this.m_CoverPage = FileInformation.Empty;
				}
				else
				{
					FileInformation fileInformation = new FileInformation();
					try
					{
						// In NameOnly cache mode only the name is sent, with size 0 and
						// DateTime.MinValue; otherwise the local file supplies its length and UTC
						// last write time, so the path must exist on this machine.
						if (this.TelephonyServer.CacheMode == CacheMode.NameOnly)
						{
							fileInformation.FileName = value;
							fileInformation.FileSize = 0;
							fileInformation.ModifiedDate = DateTime.MinValue;
						}
						else
						{
							System.IO.FileInfo fileInfo = new System.IO.FileInfo(value);
							fileInformation.FileName = value;
							fileInformation.FileSize = fileInfo.Length;
							fileInformation.ModifiedDate = fileInfo.LastWriteTime.ToUniversalTime();
						}
					}
					catch 
					{
						// Any failure reading the file becomes an ElementsException naming the
						// path, and because the field is assigned only afterwards, the previous
						// cover page is kept.
						throw new ElementsException("Can't Get File Info for CoverPage: " + value);
					}

					this.m_CoverPage = fileInformation;
				}
			}
		}

		public string HeaderText
		{
			get 
			{
				return this.m_HeaderText;
			}
			set 
			{
				this.m_HeaderText = value;
			}
		}

		public int PageCount
		{
			get 
			{
				return this.m_PageCount;
			}
		}

		public FaxResult FaxResult
		{
			get 
			{
				return m_FaxResult;
			}
		}

		public PhaseEStatus PhaseEStatus
		{
			get 
			{
				return m_PhaseEStatus;
			}
		}

		public VoiceElements.Interface.FaxMode FaxMode
		{
			get 
			{
				return m_FaxMode;
			}
			set 
			{
				m_FaxMode = value;
			}
		}

		private byte[] SerializePropertiesForInvocation()
		{
			// The size starts at 1024 bytes and adds two bytes per character of each non-null
			// string. Example: a 10 character header and a 12 character called id give 1024 + 20 +
			// 24 = 1068.
			int bufferSize = 1024;

			// add in the space for the strings
			if (m_CalledSubscriberId != null) 
			{
				bufferSize += m_CalledSubscriberId.Length * 2;
			}
			if (m_TransmittingSubscriberId != null) 
			{
				bufferSize += m_TransmittingSubscriberId.Length * 2;
			}
			if (m_CoverPage.FileName != null) 
			{
				bufferSize += m_CoverPage.FileName.Length * 2;
			}
			if (m_HeaderText != null) 
			{
				bufferSize += m_HeaderText.Length * 2;
			}

			// Asks the server which version of the properties command it supports and caps it at
			// 2, the highest this code writes; a server reporting 1 gets no FaxMode field.
			int packetVersion = TelephonyServer.GetServerCommandLevel
				("FaxResource.Properties.Invoke");
			if(packetVersion > 2)
				packetVersion = 2;

			// package up the invocation
			VPacket vPacket = new VPacket(TelephonyLinkInfo.Guid,
				bufferSize, "FaxResource.Properties.Invoke", packetVersion);

			// write all the properties into the packet
		

			vPacket.WriteNullableString(m_CalledSubscriberId);
			vPacket.WriteNullableString(m_TransmittingSubscriberId);
			// The cover page goes through the generic serializer as a FileInformation, so its size
			// and date travel with the name.
			vPacket.Serialize(m_CoverPage);


			vPacket.WriteNullableString(m_HeaderText);
			// FaxMode is appended after every other field and only for version 2, so a version 1
			// packet has the same layout without it.
			if(packetVersion>=2)
				vPacket.BinaryWriter.Write((int)m_FaxMode);
	
	
		
			// DoneWriting returns the packet size, which is logged; the buffer is then embedded as
			// a byte array inside a Send or Receive request.
			long size = vPacket.DoneWriting();
			Log.Write("FaxResource::SerializePropertiesForInvocation() " +
				"Size: " + size.ToString());

			// we also return the packet
			return vPacket.Buffer;
		}

		internal VPacket OnFaxStatus(VPacket vp)
		{
			// Only version 1 status events are accepted; any other version throws before a reply
			// is built.
			if (vp.Version != 1)
			{
				throw new VoiceElements.Common.ElementsException
					("FaxResource::OnFaxStatus() " +
					"Wrong Packet Version Received!");
			}
			VoiceElements.Interface.FaxStatusEventArgs e = (VoiceElements.Interface.FaxStatusEventArgs) vp.Deserialize();
			vp.DoneReading();

			// send our reply back
			e.OK = true;
			try 
			{
				// Dispatch catches handler exceptions itself, and the finally block still
				// guarantees the reply packet is built from the same args with OK set.
				FaxResourceLink_FaxStatus(e);
			}
			finally 
			{
				vp = new VPacket(TelephonyLinkInfo.Guid, 1024, "FaxResource.FaxStatus.Reply", 1);
				vp.Serialize(e);
				vp.DoneWriting();			
			}
			return vp;

		}

		

		/// <summary>
		/// Wraps a single path in a one-element array and delegates to the array overload.
		/// </summary>
		public FaxResult Send(string filename)
		{
			string[] filesArray = new string[1];
			filesArray[0] = filename;
			return Send(filesArray);
		}

		public FaxResult Send(string[] filenames)
		{
			// Each path becomes a FileInformation entry in the same order, and stringArrayLength
			// reserves two bytes per character plus 16 per path. Example: two 20 character paths
			// add (40 + 16) * 2 = 112 bytes.
			FileInformation[] fileInfoArray = new FileInformation[filenames.Length];
			int stringArrayLength = 0;
			int i = 0;
			foreach(string stringFile in filenames)
			{
				stringArrayLength += (stringFile.Length * 2) + 16;
				FileInformation fileInformation = new FileInformation();
				try
				{
					// Same NameOnly versus local file rule as CoverPage; a failure on any path
					// aborts the whole send before anything reaches the server.
					if (this.TelephonyServer.CacheMode == CacheMode.NameOnly)
					{
						fileInformation.FileName = stringFile;
						fileInformation.FileSize = 0;
						fileInformation.ModifiedDate = DateTime.MinValue;
					}
					else
					{
						System.IO.FileInfo fileInfo = new System.IO.FileInfo(stringFile);
						fileInformation.FileName = stringFile;
						fileInformation.FileSize = fileInfo.Length;
						fileInformation.ModifiedDate = fileInfo.LastWriteTime.ToUniversalTime();
					}
				}
				catch 
				{
					throw new ElementsException("Can't Get File Info for file: " + stringFile);
				}
				fileInfoArray[i] = fileInformation;
				++i;
			}

			// set the size
			int bufferSize = 2048 + stringArrayLength;

			// get the packet of just our properties
			byte[] propertiesPacket = SerializePropertiesForInvocation();
			// The total size is 2048 plus the path estimate plus the serialized properties packet,
			// which rides inside this request as a byte array.
			bufferSize += propertiesPacket.Length;

			// package up the invocation
			VPacket vPacket = new VPacket(TelephonyLinkInfo.Guid,
				bufferSize, "FaxResource.Send.FileInformation[].Invoke", 1);

			// The request carries the file list first and the nested properties packet second.
			vPacket.Serialize(fileInfoArray);
			
			// add the properties to the end of this 
			// invocation (less overhead this way)
			vPacket.Serialize(propertiesPacket);

			vPacket.DoneWriting();

			// the default method is to block for the entire send operation
			byte[] vPacketBuffer = TelephonyServer.ExecuteCommandHelperAsync(
				vPacket.Buffer, "FaxResource::Send()");

			// we got a reply, turn it into a vPacket
			vPacket = VPacket.FromByteArray(vPacketBuffer,
				"FaxResource.Send.FileInformation[].Reply");
			
			// check the packet version
			switch (vPacket.Version)
			{
				case 1:
					// A version 1 reply holds one nested byte array, itself a properties reply
					// packet, which updates the result fields before the outer packet is finished.
					byte[] subPacket = (byte[]) vPacket.Deserialize();

					// now this info is info only, it can't change
					DeSerializePropertiesFromReply(
						VPacket.FromByteArray(subPacket));
				

					// we're done reading the vPacket now
					vPacket.DoneReading();

					// we can return the reply
					break;

				default: // whoa, wrong packet version from reply
					vPacket.DoneReading();
					throw new Exception
						("FaxResource::Play() " +
						"Wrong Packet Version Received From Invocation.");
			}
			// Returns the fax result just read from the reply; PageCount and PhaseEStatus were
			// updated by the same call.
			return m_FaxResult;
		}

		public FaxResult Receive(string filename)
		{
			// Unlike Send, no file metadata is looked up, so the path does not need to exist
			// locally.
			FileInformation fileInformation = new FileInformation();
			fileInformation.FileName = filename;
		
			// set the size
			int bufferSize = 2048;

			// get the packet of just our properties
			byte[] propertiesPacket = SerializePropertiesForInvocation();
			bufferSize += propertiesPacket.Length;

			// package up the invocation
			VPacket vPacket = new VPacket(TelephonyLinkInfo.Guid,
				bufferSize, "FaxResource.Receive.FileInformation.Invoke", 1);

			vPacket.Serialize(fileInformation);
			
			// add the properties to the end of this 
			// invocation (less overhead this way)
			vPacket.Serialize(propertiesPacket);

			vPacket.DoneWriting();

			// the default method is to block for the entire receive operation
			byte[] vPacketBuffer = TelephonyServer.ExecuteCommandHelperAsync(
				vPacket.Buffer, "FaxResource::Receive()");

			// we got a reply, turn it into a vPacket
			vPacket = VPacket.FromByteArray(vPacketBuffer,
				"FaxResource.Receive.FileInformation.Reply");
			
			// check the packet version
			switch (vPacket.Version)
			{
				case 1:
					// Reply handling mirrors Send: the nested properties packet fills PageCount,
					// FaxResult and PhaseEStatus.
					byte[] subPacket = (byte[]) vPacket.Deserialize();

					// now this info is info only, it can't change
					DeSerializePropertiesFromReply(
						VPacket.FromByteArray(subPacket));
				

					// we're done reading the vPacket now
					vPacket.DoneReading();

					// we can return the reply
					break;

				default: // whoa, wrong packet version from reply
					vPacket.DoneReading();
					throw new Exception
						("FaxResource::Receive() " +
						"Wrong Packet Version Received From Invocation.");
			}
			return m_FaxResult;
		}

		/// <summary>
		/// Sends a stop command with no payload and waits on the synchronous helper until the
		/// server acknowledges it with a version 1 reply.
		/// </summary>
		public void Stop()
		{
			// set the size
			int bufferSize = 1024;
			
			// package up the invocation
			VPacket vPacket = new VPacket(TelephonyLinkInfo.Guid,
				bufferSize, "FaxResource.Stop.Invoke", 1);

			vPacket.DoneWriting();

			// we use TelephonyClient's ExecuteCommandHelper() method
			// to make the invocation
			byte[] vPacketBuffer = TelephonyServer.ExecuteCommandHelper(
				vPacket.Buffer, "FaxResource::Stop()");

			// we got a reply, turn it into a vPacket
			vPacket = VPacket.FromByteArray(vPacketBuffer,
				"FaxResource.Stop.Reply");
			
			// check the packet version
			switch (vPacket.Version)
			{
				case 1:
					
					// we're done reading the vPacket now
					vPacket.DoneReading();

					// we are done with this method
					return;

				default: // whoa, wrong packet version from reply
					vPacket.DoneReading();
					throw new Exception
						("FaxResource::Stop() " +
						"Wrong Packet Version Received From Invocation.");
			}
		}


	}

	internal class WeakFaxResource : WeakRoutableResource
	{
		public WeakFaxResource (FaxResource target) : base (target)
		{
		}

		/// <summary>
		/// The finalizer only traces that the wrapper was collected.
		/// </summary>
		~WeakFaxResource()
		{
			Trace.WriteLine("WeakFaxResource cleaned up");
		}
	}

	/// <summary>
	/// A read-only snapshot of one fax status event, copied in full in the constructor.
	/// </summary>
	public class FaxStatusEventArgs : System.EventArgs
	{
		private int m_Duration;
		private string m_RemoteCSID;
		private FaxEncoding m_FaxEncoding;
		private FaxPhaseDCommand m_FaxPhaseDCommand;
		private FaxPhaseDReply m_FaxPhaseDReply;
		private FaxWidth m_FaxWidth;
		private FaxResolution m_FaxResolution;
		private int m_ScanLines;
		private int m_BadScanLines;
		private FaxBaudRate m_FaxBaudRate;
		private FaxState m_FaxState;
		private int m_TransferByteCount;
		private PhaseBStatus m_PhaseBStatus;
		private int m_NegativeRetrainPages;
		private PhaseEStatus m_PhaseEStatus;
		private int m_PagesTransferred;
		private int m_BadPage;
		private FaxTerminationMask m_FaxTerminationMask;
		private int m_BadTag;
		private FaxPageBase m_FaxPageBase;
		private int m_NoTag;
		private FaxEcmMode m_FaxEcmMode;

		public int Duration
		{
			get 
			{
				return m_Duration;
			}
		}

		public string RemoteCSID
		{
			get 
			{
				return m_RemoteCSID;
			}
		}

		public FaxEncoding FaxEncoding
		{
			get 
			{
				return m_FaxEncoding;
			}
		}

		public FaxPhaseDCommand FaxPhaseDCommand
		{
			get 
			{
				return m_FaxPhaseDCommand;
			}
		}

		public FaxPhaseDReply FaxPhaseDReply
		{
			get 
			{
				return m_FaxPhaseDReply;
			}
		}

		public FaxWidth FaxWidth
		{
			get 
			{
				return m_FaxWidth;
			}
		}

		public FaxResolution FaxResolution
		{
			get 
			{
				return m_FaxResolution;
			}
		}

		public int ScanLines
		{
			get 
			{
				return m_ScanLines;
			}
		}

		public int BadScanLines
		{
			get 
			{
				return m_BadScanLines;
			}
		}

		public FaxBaudRate FaxBaudRate
		{
			get 
			{
				return m_FaxBaudRate;
			}
		}

		public FaxState FaxState
		{
			get 
			{
				return m_FaxState;
			}
		}

		public int TransferByteCount
		{
			get 
			{
				return m_TransferByteCount;
			}
		}

		public PhaseBStatus PhaseBStatus
		{
			get 
			{
				return m_PhaseBStatus;
			}
		}

		public int NegativeRetrainPages
		{
			get 
			{
				return m_NegativeRetrainPages;
			}
		}

		public PhaseEStatus PhaseEStatus
		{
			get 
			{
				return m_PhaseEStatus;
			}
		}

		public int PagesTransferred
		{
			get 
			{
				return m_PagesTransferred;
			}
		}

		public int BadPage
		{
			get 
			{
				return m_BadPage;
			}
		}

		public FaxTerminationMask FaxTerminationMask
		{
			get 
			{
				return m_FaxTerminationMask;
			}
		}

		public int BadTag
		{
			get 
			{
				return m_BadTag;
			}
		}

		public FaxPageBase FaxPageBase
		{
			get 
			{
				return m_FaxPageBase;
			}
		}

		public int NoTag
		{
			get 
			{
				return m_NoTag;
			}
		}

		public FaxEcmMode FaxEcmMode
		{
			get 
			{
				return m_FaxEcmMode;
			}
		}

		/// <summary>
		/// Each raw interface field is copied once, and numeric codes are cast to the client enums
		/// without range checks, so an unknown code yields an enum value with no named member.
		/// </summary>
		public FaxStatusEventArgs(VoiceElements.Interface.FaxStatusEventArgs fsea)
		{
			m_Duration = fsea.Duration;
			m_RemoteCSID = fsea.RemoteCSID;
			m_FaxEncoding = (FaxEncoding) fsea.ATFX_CODING;
			m_FaxPhaseDCommand = (FaxPhaseDCommand) fsea.ATFX_PHDCMD;
			m_FaxPhaseDReply = (FaxPhaseDReply) fsea.ATFX_PHDRPY;
			m_FaxWidth = (FaxWidth) fsea.ATFX_WIDTH;
			m_FaxResolution = (FaxResolution) fsea.ATFX_RESLN;
			m_ScanLines = fsea.ATFX_SCANLINES;
			m_BadScanLines = fsea.ATFX_BADSCANLINES;
			m_FaxBaudRate = (FaxBaudRate) fsea.ATFX_SPEED;
			m_FaxState = (FaxState) fsea.ATFX_STATE;
			m_TransferByteCount = fsea.ATFX_TRCOUNT;
			m_PhaseBStatus = (PhaseBStatus) fsea.ATFX_BSTAT;
			m_NegativeRetrainPages = fsea.ATFX_RTNPAGES;
			m_PhaseEStatus = (PhaseEStatus) fsea.ATFX_ESTAT;
			m_PagesTransferred = fsea.ATFX_PGXFER;
			m_BadPage = fsea.ATFX_BADPAGE;
			m_FaxTerminationMask = (FaxTerminationMask) fsea.ATFX_TERMMSK;
			m_BadTag = fsea.ATFX_TFBADTAG;
			m_FaxPageBase = (FaxPageBase) fsea.ATFX_TFPGBASE;
			m_NoTag = fsea.ATFX_TFNOTAG;
			m_FaxEcmMode = (FaxEcmMode) fsea.ATFX_ECM;
		}
	}
}
