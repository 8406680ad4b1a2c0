using System;
using System.Collections.Generic;
using System.Threading;
using VoiceElements.Interface;
using VoiceElements.Common;

namespace VoiceElements.Client
{
	#region class ChannelResource
	/// <summary>
	/// The base class of all ChannelResources (ComponentElement).
	/// </summary>
	public abstract class ChannelResource : RoutableResource
	{
		/// <summary>
		/// Raised when there is an incoming Disconnected event for this ChannelResource.
		/// </summary>
		public event Disconnected Disconnected;
		/// <summary>
		/// Raised when there is an incoming DialComplete event for this ChannelResource.
		/// </summary>
		public event DialComplete DialComplete;
		/// <summary>
		/// Raised when there is an incoming NewCall event for this ChannelResource.
		/// You should only subscribe for this event on an Inbound ChannelResource.
		/// </summary>
		public event NewCall NewCall;

		#region Properties




		private CallProgress m_CallProgress = CallProgress.WaitForConnect;
		/// <summary>
		/// Gets and sets the CallProgress.Connected/CallProgress.ProgressError setting for Dialing out.
		/// </summary>
		/// <seealso cref="Dial(System.String)"/>
		public CallProgress CallProgress
		{
			get
			{
				return m_CallProgress;
			}
			set
			{
				m_CallProgress = value;
			}
		}

		/// <summary>
		/// Maximum time is in seconds and is sent with every Dial through
		/// SerializePropertiesForInvocation.
		/// </summary>
		private int m_MaximumTime = 30;
		/// <summary>
		/// Gets and sets the maximum time (in seconds) for CallProgress.Connected/CallProgress.ProgressError when Dialing out.
		/// </summary>
		/// <seealso cref="Dial(System.String)"/>
		public int MaximumTime
		{
			get
			{
				return m_MaximumTime;
			}
			set
			{
				m_MaximumTime = value;
			}
		}


		private string m_OriginatingPhoneNumber = "";
		/// <summary>
		/// Gets and sets the OriginatingPhoneNumber (Ani) used when performing an Outbound Dial.
		/// </summary>
		public string OriginatingPhoneNumber
		{
			get
			{
				return m_OriginatingPhoneNumber;
			}
			set
			{
				m_OriginatingPhoneNumber = value;
			}
		}

		private VoiceElements.Common.DialResult m_DialResult;
		/// <summary>
		/// The Result of the last Dial: Succeeded/Failed.
		/// </summary>
		public VoiceElements.Common.DialResult DialResult
		{
			get
			{
				return m_DialResult;
			}
		}

		private string m_Dnis = "";
		/// <summary>
		/// The Dnis (the number this call was made to).
		/// </summary>
		public string Dnis
		{
			get
			{
				return m_Dnis;
			}
		}


		private string m_Ani = "";
		/// <summary>
		/// The Ani (the number that placed this call).
		/// </summary>
		public string Ani
		{
			get
			{
				return m_Ani;
			}
		}

		private string m_CallerIdName = "";
		/// <summary>
		/// The CallerID name if one was provided, or empty string.
		/// </summary>
		public string CallerIdName
		{
			get
			{
				return m_CallerIdName;
			}
		}

		/// <summary>
		/// -1 means the server has not reported a value yet. DeSerializePropertiesFromReply and
		/// OnDisconnect overwrite it.
		/// </summary>
		private int m_CallNumber = -1;
		/// <summary>
		/// Get the CallNumber of this call.  Or -1 if unsupported.
		/// </summary>
		public int CallNumber
		{
			get
			{
				return m_CallNumber;
			}
		}


		private int m_GeneralCause = -1;
		/// <summary>
		/// Gets the GeneralCause of the last Dial when listening for CallProgress.Connected/CallProgress.ProgressError.
		/// </summary>
		public int GeneralCause
		{
			get
			{
				return m_GeneralCause;
			}
		}

		private string m_GeneralCauseMessage = "";
		/// <summary>
		/// Gets the GeneralCauseMessage of the last Dial when listening for CallProgress.Connected/CallProgress.ProgressError.
		/// </summary>
		public string GeneralCauseMessage
		{
			get
			{
				return m_GeneralCauseMessage;
			}
		}

		private int m_GcCause = -1;
		/// <summary>
		/// Gets the GcCause of the last Dial when listening for CallProgress.Connected/CallProgress.ProgressError.
		/// </summary>
		public int GcCause
		{
			get
			{
				return m_GcCause;
			}
		}

		private string m_GcCauseMessage = "";
		/// <summary>
		/// Gets the GcCauseMessage of the last Dial when listening for CallProgress.Connected/CallProgress.ProgressError.
		/// </summary>
		public string GcCauseMessage
		{
			get
			{
				return m_GcCauseMessage;
			}
		}


		private int m_DropError = -1;
		/// <summary>
		/// Gets the Drop Error for the last Drop Event.
		/// </summary>
		public int DropError
		{
			get
			{
				return m_DropError;
			}
		}

		private FaxResource m_FaxResource;
		/// <summary>
		/// Gets the FaxResource.
		/// </summary>
		public FaxResource FaxResource
		{
			get
			{
				return m_FaxResource;
			}
		}

		/// <summary>
		/// MaxValue is the default. The setter also sends the value to the server at once.
		/// </summary>
		private DateTime m_DropTime = DateTime.MaxValue;
		/// <summary>
		/// Gets and Sets the DropTime of this ChannelResource.  Set to DateTime.MaxValue by default.
		/// DropTime is in UTC.
		/// </summary>
		public DateTime DropTime
		{
			get
			{
				return m_DropTime;
			}

			set
			{
				// The field is updated before the server is called, so the local value has already
				// changed even if the call throws. BillingInformation, by contrast, is updated
				// only after success.
				m_DropTime = value;

				int size = 1024;

				VPacket vp = new VPacket(TelephonyLinkInfo.Guid, size, "ChannelResource.DropTime.Set", 1);
				// ToBinary keeps the DateTimeKind, and it pairs with the DateTime.FromBinary reads
				// in DeSerializePropertiesFromReply.
				vp.BinaryWriter.Write(m_DropTime.ToBinary());
				vp.DoneWriting();

				byte[] cmdRep = TelephonyServer.ExecuteCommandHelper(vp.Buffer, "ChannelResource::DropTime()");

				vp = VPacket.FromByteArray(cmdRep, "ChannelResource.DropTime.Reply");
				int R = vp.Version;

				if (R == 1)
				{
					vp.DoneReading();
				}
				else
				{
					vp.DoneReading();
					throw new Exception("ChannelResource::DropTime() Wrong Packet Version Received From Set.");
				}
			} // set 
		} // DropTime

		/// <summary>
		/// Internal use by Voice Elements to Drop the FaxResource.
		/// </summary>
		internal void DropFaxResource()
		{
			// The server will drop it
			m_FaxResource = null;
		}


        private int m_PortIndexer = 0;
		/// <summary>
		/// Gets the PortIndexer (for Central PBX Protocols) for this ChannelResource.
		/// </summary>
		public int PortIndexer
		{
			get
			{
				// Only a positive value is cached. A reply of zero or less is returned but not
				// kept, so every later read asks the server again.
				if (m_PortIndexer > 0)
					return m_PortIndexer;

				int size = 1024;

				VPacket vp = new VPacket(TelephonyLinkInfo.Guid, size, "ChannelResource.PortIndexer.Get", 1);
				vp.DoneWriting();

				byte[] cmdRep = TelephonyServer.ExecuteCommandHelper(vp.Buffer, "ChannelResource::PortIndexer()");

				vp = VPacket.FromByteArray(cmdRep, "ChannelResource.PortIndexer.Reply");
				int R = vp.Version;

				if (R == 1)
				{
					m_PortIndexer = vp.BinaryReader.ReadInt32();
					vp.DoneReading();

					// Return ChannelResource
					return m_PortIndexer;
				}
				else
				{
					vp.DoneReading();
					throw new Exception("ChannelResource::PortIndexer() Wrong Packet Version Received From Invocation.");
				}
			} // get
		} // PortIndexer

		private VoiceResource m_VoiceResource;
		private bool m_VoiceResourceAutoAssigned = false;
		/// <summary>
		/// Gets and Sets the underlying VoiceResource.
		/// </summary>
		public VoiceResource VoiceResource
		{
			get
			{
				// A null link info from the server is not cached either, so the next read asks the
				// server again. m_VoiceResourceAutoAssigned becomes true only when a resource is
				// actually created.
				if (m_VoiceResource == null)
				{
					int size = 1024;

					VPacket vp = new VPacket(TelephonyLinkInfo.Guid, size, "ChannelResource.VoiceResource.Get", 1);
					vp.DoneWriting();

					byte[] cmdRep = TelephonyServer.ExecuteCommandHelperAsync(vp.Buffer, "ChannelResource::VoiceResource()");

					vp = VPacket.FromByteArray(cmdRep, "ChannelResource.VoiceResource.Reply");
					int R = vp.Version;

					if (R == 1)
					{
						TelephonyLinkInfo tli = (TelephonyLinkInfo)vp.Deserialize();
						vp.DoneReading();

						if (tli == null)
						{
							m_VoiceResource = null;
						}
						else
						{
							m_VoiceResource = new VoiceResource(TelephonyServer, tli);
							m_VoiceResourceAutoAssigned = true;
						}

						// Return 
						return m_VoiceResource;
					} // 
					else
					{
						vp.DoneReading();
						throw new Exception("ChannelResource::VoiceResource() Wrong Packet Version Received From Get.");
					}
				} // if (m_VoiceResource == null)

				return m_VoiceResource;
			} // get

			set
			{
				// Once a voice resource has been auto-assigned it cannot be replaced. A voice
				// resource set here is non-null afterwards, so the getter no longer queries the
				// server.
				if (m_VoiceResourceAutoAssigned)
					throw new VoiceElements.Common.ElementsException("This ChannelResource already has a voice resource auto assigned!");

				int size = 1024;

				VPacket vp = new VPacket(TelephonyLinkInfo.Guid, size, "ChannelResource.VoiceResource.Set", 1);
				vp.Serialize(value.TelephonyLinkInfo);
				vp.DoneWriting();

				byte[] cmdRep = TelephonyServer.ExecuteCommandHelperAsync(vp.Buffer, "ChannelResource::VoiceResource()");

				vp = VPacket.FromByteArray(cmdRep, "ChannelResource.VoiceResource.Reply");
				int R = vp.Version;

				if (R == 1)
				{
					vp.DoneReading();
					// The field is assigned only after the server accepts the change, so a failed
					// set leaves the previous resource in place.
					m_VoiceResource = value;
				}
				else
				{
					vp.DoneReading();
					throw new Exception("ChannelResource::VoiceResource() Wrong Packet Version Received From Get.");
				}
			} // set 
		} // VoiceResource

		private string m_CallProgressTemplate = "Default";
		/// <summary>
		/// Gets and sets the CallProgressTemplate used when Dialing Outbound with Connected/Failed.
		/// </summary>
		/// <seealso cref="Dial(System.String)"/>
		public string CallProgressTemplate
		{
			get
			{
				return m_CallProgressTemplate;
			}
			set
			{
				m_CallProgressTemplate = value;
			}
		}

		private object m_CallProgressOverrides = null;
		/// <summary>
		/// Gets and sets the CallProgressOverrides used when Dialing Outbound with Connected/Failed.
		/// </summary>
		/// <seealso cref="Dial(System.String)"/>
		public object CallProgressOverrides
		{
			get
			{
				return m_CallProgressOverrides;
			}
			set
			{
				m_CallProgressOverrides = value;
			}
		}

		private string m_TransferredData;
		public string TransferredData
		{
			get
			{
				return m_TransferredData;
			}
		}

		private bool m_TransferredCall = false;
		public bool TransferredCall
		{
			get
			{
				return m_TransferredCall;
			}
		}


		private DateTime m_CallStart = DateTime.MinValue;
		private DateTime m_CallEnd = DateTime.MinValue;
		private DateTime m_CallConnected = DateTime.MinValue;
		/// <summary>
		/// Gets the CallStart (In UTC).  Value is valid after channel 
		/// transitions to InCall state.
		/// </summary>
		public DateTime CallStart
		{
			get
			{
				return m_CallStart;
			}
		}
		/// <summary>
		/// Gets the CallEnd (In UTC).  Value is valid after a disconnect.
		/// </summary>
		public DateTime CallEnd
		{
			get
			{
				return m_CallEnd;
			}
		}
		/// <summary>
		/// Gets the CallConnected (In UTC).  Value is valid after a 
		/// connected call.
		/// </summary>
		public DateTime CallConnected
		{
			get
			{
				return m_CallConnected;
			}
		}



		#endregion


		#region constructor
		internal ChannelResource(TelephonyServer telephonyServer, TelephonyLinkInfo telephonyLinkInfo) : base(telephonyServer, telephonyLinkInfo)
		{
		}
		#endregion

		private ChannelResourceLink ChannelResourceLink
		{
			get
			{
				// TelephonyLink must be a ChannelResourceLink; any other type makes this cast
				// throw InvalidCastException.
				return (ChannelResourceLink)TelephonyLink;
			}
		}




		internal override void WireEvents()
		{
			base.WireEvents();
		}

		internal override void UnwireEvents()
		{
			base.UnwireEvents();
		}


		// Every Class that derives from TelephonyLink *MUST* implement this method
		// Used to process PacketTypes like Event, Command, Reply, and MediaStreamReply from Remote
		protected internal override VPacket ProcessCommand(VPacket command)
		{
			switch (command.PacketType)
			{
				case "ChannelResource.NewCall.Event":
					{
						return OnNewCall(command);
					}

				case "ChannelResource.Disconnected.Event":
					{
						return OnDisconnect(command);
					}


				case "ChannelResource.DialComplete.Event":
					{
						return OnDialComplete(command);
					}
			}

			// Packet types not handled here fall through to the base class.
			return base.ProcessCommand(command);
		} // ProcessCommand()



		#region Disconnect Processing
		// Created by Server to process Remote Command Events
		internal VPacket OnDisconnect(VPacket vp)
		{
			if (vp.Version != 1)
				throw new ElementsException("ChannelResource::OnDisconnect() Wrong Packet Version Received!");

			VoiceElements.Interface.DisconnectedEventArgs de = (VoiceElements.Interface.DisconnectedEventArgs)vp.Deserialize();
			// The fields are read in the order the server writes them: event args, general cause
			// and message, gc cause and message, then drop error. Reordering these reads would
			// misparse the packet.
			m_GeneralCause = vp.BinaryReader.ReadInt32();
			m_GeneralCauseMessage = vp.ReadNullableString();

			m_GcCause = vp.BinaryReader.ReadInt32();
			m_GcCauseMessage = vp.ReadNullableString();

			m_DropError = vp.BinaryReader.ReadInt32();


			vp.DoneReading();


			// Dispatch the Disconnected to all Subscribers (Multicast Delegate) - Use Temp Thread
			// Set up The Packet for All Cases
			Guid Key = Guid.Empty;
			// The link info may already be cleared by dispose. In that case the reply carries
			// Guid.Empty instead of this channel's Guid.
			TelephonyLinkInfo tli = TelephonyLinkInfo;
			if (tli != null)
			{
				Key = tli.Guid;
			}

            try
            {
                // Subscribers run on a pool thread, so the reply goes back to the server without
                // waiting for the Disconnected handlers. If queueing throws, the reply is still
                // built in finally, but the exception propagates and the reply is not returned.
                ThreadPool.QueueUserWorkItem(new WaitCallback(ChannelResourceLink_DisconnectedThreadWCB));
            }
            finally
            {
                // Send Back Reply OK to Disconnected Event
                vp = new VPacket(Key, 1024, "ChannelResource.Disconnected.Reply", 1);
                vp.DoneWriting();
            }

			return vp;
		} // 





		// Created by Server to process Remote Command Events
		internal VPacket OnDialComplete(VPacket vp)
		{
			if (vp.Version != 1)
				throw new ElementsException("ChannelResource::OnDialComplete() Wrong Packet Version Received!");

			// The worker queued below reads m_DialResult when it runs, not a copy taken here, so a
			// later assignment before it runs is what subscribers see.
			m_DialResult = (DialResult)vp.BinaryReader.ReadInt32();
			vp.DoneReading();


			// Dispatch the DialComplete to all Subscribers (Multicast Delegate) - Use Temp Thread
			// Set up The Packet for All Cases
			Guid Key = Guid.Empty;
			TelephonyLinkInfo tli = TelephonyLinkInfo;
			if (tli != null)
			{
				Key = tli.Guid;
			}

            try
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(ChannelResourceLink_DialCompleteThreadWCB));
            }
            finally
            {
                // Send Back Reply OK to DialComplete Event
                vp = new VPacket(Key, 1024, "ChannelResource.DialComplete.Reply", 1);
                vp.DoneWriting();
            }

			return vp;
		} // 



		/// <summary>
		/// This path starts a dedicated named thread instead of using the thread pool the way
		/// OnDisconnect does.
		/// </summary>
		internal void ChannelResourceLink_Disconnected(VoiceElements.Interface.DisconnectedEventArgs e)
		{
			// Let the other side now we took the event
			e.OK = true;

			System.Threading.ThreadStart _ThreadStart = ChannelResourceLink_DisconnectedThread;
			Thread TemporaryThread = new Thread(_ThreadStart);
			TemporaryThread.Name = "DisconnectedWorker";
			TemporaryThread.Start();
		} // ChannelResourceLink_Disconnected()

		private void ChannelResourceLink_DisconnectedThreadWCB(object obj)
		{
			ChannelResourceLink_DisconnectedThread();
		} // ChannelResourceLink_DisconnectedThreadWCB() 

		private void ChannelResourceLink_DialCompleteThreadWCB(object obj)
		{
			ChannelResourceLink_DialCompleteThread();
		} // ChannelResourceLink_DialCompleteThreadWCB()



		private void ChannelResourceLink_DisconnectedThread()
		{
			try
			{
				// Get the Event
				DisconnectedEventArgs e = new DisconnectedEventArgs();

				try
				{
					// The channel is dropped from any conference before subscribers hear of the
					// disconnect. A failure here is only logged, so subscribers are still
					// notified.
					EnsureConferenceDrop(true);
				}
				catch (Exception ex)
				{
					Log.WriteException(ex, "ChannelResource::Disconnect()");
				}


				// Dispatch the Disconnected to all Subscribers (Multicast Delegate)
				Log.Write("ChannelResource Passing Disconnect On To Subscribers...");

				if (Disconnected != null)
				{
					Disconnected(this, e);
				}
				else
				{
					Log.Write("No Subscribers Found!");
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex, "ChannelResource::ChannelResourceLink_DisconnectedThread");
			}
		} // ChannelResourceLink_DisconnectedThread()


		private void ChannelResourceLink_DialCompleteThread()
		{
			try
			{
				// Get the Event
				DialCompleteEventArgs e = new DialCompleteEventArgs(m_DialResult);

				// Dispatch the DialComplete to all Subscribers (Multicast Delegate)

				if (DialComplete != null)
				{
					DialComplete(this, e);
				}
				else
				{
					Log.Write("No Subscribers Found!");
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex, "ChannelResource::ChannelResourceLink_DialCompleteThread");
			}
		} // ChannelResourceLink_DialCompleteThread()
		#endregion



		#region NewCall Processing
		internal VPacket OnNewCall(VPacket vp)
		{
			if (vp.Version != 1)
				throw new ElementsException("ChannelResource::OnNewCall() Wrong Packet Version Received!");

			VoiceElements.Interface.NewCallEventArgs e = (VoiceElements.Interface.NewCallEventArgs)vp.Deserialize();

			// A length of zero or less means the event carries no property block, and
			// propertyBytes stays null.
			int length = vp.BinaryReader.ReadInt32();
			byte[] propertyBytes = null;
			if (length > 0)
				propertyBytes = vp.BinaryReader.ReadBytes(length);

			vp.DoneReading();

			// Let the other side know we took the event
			e.OK = true;

			// Don't transfer ownership because we still listen to this object
			e.Cancel = true;


			// TelephonyLinkInfo 
			try
			{
				TelephonyLinkInfo NTLI = e.TelephonyLinkInfo;

				Log.Write("Inbound Call!");
				Log.Write("Received TLI: " + NTLI.Guid.ToString());
				Log.Write("Received TLI: " + NTLI.TypeName);
				Log.Write("Received TLI: " + NTLI.Url);

				// Only process New Calls that match our own TelephonyLinkInfo
				if (NTLI.Guid == TelephonyLinkInfo.Guid
					&& NTLI.TypeName == TelephonyLinkInfo.TypeName
					&& NTLI.Url == TelephonyLinkInfo.Url)
				{
					if (propertyBytes != null)
					{
						// The properties are loaded before the worker starts, so NewCall
						// subscribers already see Dnis, Ani and the other call fields.
						DeSerializePropertiesFromReply(VPacket.FromByteArray(propertyBytes));
					}

					System.Threading.ThreadStart _ThreadStart = ChannelResourceLink_NewCallThread;
					Thread TemporaryThread = new Thread(_ThreadStart);
					// The worker thread takes the device name when there is one, so log lines can
					// be traced to the channel.
					if (DeviceName != null)
						TemporaryThread.Name = DeviceName;
					else
						TemporaryThread.Name = "NewCallWorker";
					TemporaryThread.Start();
				}
			}
			finally
			{
				// Dispose this Call - Remember we STILL Own it, so if
				// we didn't somehow take it - Dispose it.
				e.Cancel = false;

				// Send Return Reply
				vp = new VPacket(TelephonyLinkInfo.Guid, 1024, "ChannelResource.NewCall.Reply", 1);
				vp.Serialize(e);
				vp.DoneWriting();
			}

			return vp;
		} // OnNewCall()


		internal void ChannelResourceLink_NewCall(VoiceElements.Interface.NewCallEventArgs e)
		{
			// Let the other side know we took the event
			e.OK = true;

			// Don't transfer ownership because we still listen to this object
			e.Cancel = true;

			// TelephonyLinkInfo 
			TelephonyLinkInfo NTLI = e.TelephonyLinkInfo;

			Log.Write("Inbound Call!");
			Log.Write("Received TLI: " + NTLI.Guid.ToString());
			Log.Write("Received TLI: " + NTLI.TypeName);
			Log.Write("Received TLI: " + NTLI.Url);

			// I am NOT Listening FOR this call
			if (NTLI.Guid != TelephonyLinkInfo.Guid)
				return;

			if (NTLI.TypeName != TelephonyLinkInfo.TypeName)
				return;


			if (NTLI.Url != TelephonyLinkInfo.Url)
				return;


			System.Threading.ThreadStart _ThreadStart = ChannelResourceLink_NewCallThread;
			Thread TemporaryThread = new Thread(_ThreadStart);
			if (DeviceName != null)
				TemporaryThread.Name = DeviceName;
			else
				TemporaryThread.Name = "NewCallWorker";
			TemporaryThread.Start();
			e.Cancel = false;
		} // ChannelResourceLink_NewCall()


		private void ChannelResourceLink_NewCallThread()
		{
			try
			{
				// Create a New Call event for this ChannelResource
				NewCallEventArgs e = new NewCallEventArgs(this);

				// Dispatch the Event to all Subscribers (Multicast Delegate)
				Log.Write("ChannelResource Passing NewCall On To Subscribers...");

				if (NewCall != null)
				{
					NewCall(this, e);
				}
				else
				{
					Log.Write("No Subscribers Found!");
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex, "ChannelResource::TelephonyServerLink_NewCall");
			}
		} // ChannelResourceLink_NewCallThread()
		#endregion



		/// <summary>
		/// Constructs a WeakClientObject for Windows Services.
		/// </summary>
		internal override WeakClientObject ConstructWeakClientObject()
		{
			return new WeakChannelResource(this);
		}


		private byte[] SerializePropertiesForInvocation()
		{
			// Minimum size of 1024
			int InvocationPacketSize = 1024;

			// Compute the Optional sizes
			if (m_OriginatingPhoneNumber != null)
				InvocationPacketSize += m_OriginatingPhoneNumber.Length * 2;

			if (m_CallProgressTemplate != null)
				InvocationPacketSize += m_CallProgressTemplate.Length * 2;

			if (m_CallProgressOverrides != null)
				InvocationPacketSize += 2048;

			// The version is capped at 2 because this method writes nothing beyond the version-2
			// fields. A server reporting version 1 gets only the call progress setting, maximum
			// time and originating number.
			int maxProtocolVersion = TelephonyServer.GetServerCommandLevel("ChannelResource.Properties.Invoke");

			if (maxProtocolVersion > 2)
				maxProtocolVersion = 2;

			// Build the Properties packet
			VPacket vpInvocation = new VPacket(TelephonyLinkInfo.Guid, InvocationPacketSize, "ChannelResource.Properties.Invoke", maxProtocolVersion);

			// Write the CallProgress Setting
			vpInvocation.BinaryWriter.Write((int)m_CallProgress);

			// Write the MaximumTime 
			vpInvocation.BinaryWriter.Write(m_MaximumTime);

			// Write the OriginatingPhoneNumber 
			vpInvocation.WriteNullableString(m_OriginatingPhoneNumber);


			// Cutoff is Rev2
			if (maxProtocolVersion >= 2)
			{
				// Write the CallProgressTemplate 
				vpInvocation.WriteNullableString(m_CallProgressTemplate);

				// Write the CallProgressOverrides 
				vpInvocation.Serialize(m_CallProgressOverrides);
			}


			// Prepare for overlap IO
			vpInvocation.DoneWriting();

			return vpInvocation.Buffer;
		}




		internal void DeSerializePropertiesFromReply(VPacket vPacket)
		{
			if (vPacket.PacketType != "ChannelResource.Properties.Reply")
			{
				throw new ElementsException("ChannelResource::DeSerializePropertiesFromReply() Wrong Packet Type Received!");
			}

			if (vPacket.Version < 1)
			{
				throw new ElementsException("ChannelResource::DeSerializePropertiesFromReply() Packet version was less than 1!");
			}

			// A version-1 reply carries these ten fields in this exact order. Version 2 appends
			// the transfer flag, the transfer data and three timestamps.
			m_DialResult = (DialResult)vPacket.BinaryReader.ReadInt32();
			m_Dnis = vPacket.ReadNullableString();
			m_Ani = vPacket.ReadNullableString();
			m_CallerIdName = vPacket.ReadNullableString();
			m_CallNumber = vPacket.BinaryReader.ReadInt32();
			m_GeneralCause = vPacket.BinaryReader.ReadInt32();
			m_GeneralCauseMessage = vPacket.ReadNullableString();
			m_GcCause = vPacket.BinaryReader.ReadInt32();
			m_GcCauseMessage = vPacket.ReadNullableString();
			m_DropError = vPacket.BinaryReader.ReadInt32();

			if (vPacket.Version >= 2)
			{
				m_TransferredCall = vPacket.BinaryReader.ReadBoolean();
				m_TransferredData = vPacket.ReadNullableString();
				// The timestamps are decoded with FromBinary, which keeps the Kind the server
				// encoded. The call times are documented as UTC.
				m_CallStart = DateTime.FromBinary(vPacket.BinaryReader.ReadInt64());
				m_CallEnd = DateTime.FromBinary(vPacket.BinaryReader.ReadInt64());
				m_CallConnected = DateTime.FromBinary(vPacket.BinaryReader.ReadInt64());
			}

			// This check runs after the version-2 fields have been read. A reply above version 2
			// leaves those fields assigned and throws before DoneReading.
			if (vPacket.Version > 2)
			{
				throw new ElementsException("ChannelResource::DeSerializePropertiesFromReply() Packet version was higher than 2!");
			}

			vPacket.DoneReading();
		}





		#region Dial
		/// <summary>
		/// Performs a dial out.
		/// </summary>
		/// <param name="phonenumber">The phonenumber to dial</param>
		/// <returns>The DialResult - whether the call went through or not.</returns>
		public DialResult Dial(string phonenumber)
		{
			// Minimum Size
			int size = 1024;

			// Compute allocation for variable size params

			// String Size Estimation
			size += phonenumber.Length * 2;

			byte[] propertyStream = SerializePropertiesForInvocation();

			// Stream Size
			size += propertyStream.Length;

			VPacket vp = new VPacket(TelephonyLinkInfo.Guid, size, "ChannelResource.Dial.string.Invoke", 1);
			vp.WriteNullableString(phonenumber);
			// The property block travels as a nested serialized byte array. The reply carries a
			// nested Properties.Reply packet, which refreshes every call field, not just
			// DialResult.
			vp.Serialize(propertyStream);
			vp.DoneWriting();
			byte[] cmdRep = TelephonyServer.ExecuteCommandHelperAsync(vp.Buffer, "ChannelResource::Dial()");
			vp = VPacket.FromByteArray(cmdRep, "ChannelResource.Dial.string.Reply");
			int R = vp.Version;
			if (R == 1)
			{
				DeSerializePropertiesFromReply(VPacket.FromByteArray((byte[])vp.Deserialize()));

				vp.DoneReading();
				// The returned value is the DialResult taken from that nested reply.
				return m_DialResult;
			}
			else
			{
				vp.DoneReading();
				throw new Exception("ChannelResource::Dial() Wrong Packet Version Received From Invocation.");
			}
		} // Dial()
		#endregion


		#region Disconnect
		/// <summary>
		/// Removes this ChannelResource and its auto assigned VoiceResource from any Conference.
		/// </summary>
		/// <param name="onDisconnect">Whether the removal is caused by a remote disconnect.</param>
		private void EnsureConferenceDrop(bool onDisconnect)
		{
			Conference conference = null;
			Conference vrConference = null;
			VoiceResource vr = null;
			// The conference references are read under the lock and the Remove calls run after it
			// is released, so the conference is never called while this object is locked.
			lock (this)
			{
				conference = this.Conference;
				if (m_VoiceResource != null)
				{
					vr = m_VoiceResource;
					// Only an auto-assigned voice resource is taken out of its conference here;
					// one the caller set through the VoiceResource setter stays where the caller
					// put it.
					if (vr.Conference != null && m_VoiceResourceAutoAssigned == true)
					{
						vrConference = vr.Conference;
					}
				}
			} // lock

			// Each removal has its own try/catch, so if the channel's removal fails the voice
			// resource is still removed.
			if (conference != null)
			{
				try
				{
					if (onDisconnect)
						conference.RemoveOnDisconnect(this);
					else
						conference.Remove(this);
				}
				catch (System.Exception ex)
				{
					Log.WriteException(ex, "ChannelResource::EnsureConferenceDrop()");
				}
			}

			if (vrConference != null)
			{
				try
				{
					if (onDisconnect)
						vrConference.RemoveOnDisconnect(vr);
					else
						vrConference.Remove(vr);
				}
				catch (System.Exception ex)
				{
					Log.WriteException(ex, "ChannelResource::EnsureConferenceDrop()");
				}
			}
		} // EnsureConferenceDrop()


		/// <summary>
		/// Disconnects the Telephony Connection.
		/// </summary>
		public void Disconnect()
		{
			try
			{
				// The conference drop is attempted first, and its failure is only logged, so the
				// server disconnect is still sent.
				EnsureConferenceDrop(false);
			}
			catch (System.Exception ex)
			{
				Log.WriteException(ex, "ChannelResource::Disconnect()");
			}


			// Local copies are taken once, so the null check and the send below use the same
			// values even if dispose clears the properties in between.
			TelephonyServer ts = TelephonyServer;
			TelephonyLinkInfo tli = TelephonyLinkInfo;

			// Disconnect can be called indirectly from Dispose which makes
			// These values NULL.  So we need to verify ownership before we do anything.
			if (tli == null || ts == null)
			{
				Log.Write("ChannelResource::Disconnect() - TLI was null or TS was null.  Object already released.");
				return;
			}

			// Minimum Size of 1024
			int size = 1024;


			VPacket vp = new VPacket(tli.Guid, size, "ChannelResource.Disconnect.Invoke", 1);
			vp.DoneWriting();

			byte[] cmdRep = ts.ExecuteCommandHelperAsync(vp.Buffer, "ChannelResource::Disconnect()");

			vp = VPacket.FromByteArray(cmdRep, "ChannelResource.Disconnect.Reply");
			int R = vp.Version;

			if (R == 1)
			{
				vp.DoneReading();
			}
			else
			{
				vp.DoneReading();
				throw new Exception("ChannelResource::Disconnect() Wrong Packet Version Received From Invocation.");
			}
		} // 


		/// <summary>
		/// Disconnects the Telephony Connection.
		/// </summary>
		/// <param name="causeCode">The ICM Cause Code to Drop with</param>
		public void Disconnect(int causeCode)
		{
			try
			{
				EnsureConferenceDrop(false);
			}
			catch (System.Exception ex)
			{
				Log.WriteException(ex, "ChannelResource::Disconnect()");
			}


			// Minimum Size of 1024
			int size = 1024;


			VPacket vp = new VPacket(TelephonyLinkInfo.Guid, size, "ChannelResource.Disconnect.int.Invoke", 1);
			vp.BinaryWriter.Write(causeCode);
			vp.DoneWriting();

			byte[] cmdRep = TelephonyServer.ExecuteCommandHelperAsync(vp.Buffer, "ChannelResource::Disconnect()");

			vp = VPacket.FromByteArray(cmdRep, "ChannelResource.Disconnect.int.Reply");
			int R = vp.Version;

			if (R == 1)
			{
				vp.DoneReading();
			}
			else
			{
				vp.DoneReading();
				throw new Exception("ChannelResource::Disconnect() Wrong Packet Version Received From Invocation.");
			}
		} // Disconnect()
		#endregion




		#region IsConnected
		/// <summary>
		/// Discovers if the ChannelResource is Connected.
		/// </summary>
		public bool IsConnected()
		{
			// Minimum Size of 1024
			int size = 1024;

			VPacket vp = new VPacket(TelephonyLinkInfo.Guid, size, "ChannelResource.IsConnected.Invoke", 1);
			vp.DoneWriting();

			byte[] cmdRep = TelephonyServer.ExecuteCommandHelper(vp.Buffer, "ChannelResource::IsConnected()");

			vp = VPacket.FromByteArray(cmdRep, "ChannelResource.IsConnected.Reply");
			int R = vp.Version;

			if (R == 1)
			{
				bool returnVal = vp.BinaryReader.ReadBoolean();
				vp.DoneReading();

				// Return ChannelResource
				return returnVal;
			}
			else
			{
				vp.DoneReading();
				throw new Exception("ChannelResource::IsConnected() Wrong Packet Version Received From Invocation.");
			}
		} // 
		#endregion


		/// <summary>
		/// Override this if you must do something special after End() except unsubscribe from other
		/// events, which is handled in End.
		/// </summary>
		protected internal override void Dispose(bool disposing)
		{
			Conference Conference = null;
			Conference VRConference = null;
			VoiceResource VR = null;
			lock (this)
			{
				try
				{
					Conference = this.Conference;
				} // try
				catch (System.Exception ex)
				{
					Log.WriteException(ex, "ChannelResource::Dispose()");
				}

				try
				{
					// This reads the VoiceResource property rather than the field, so when no
					// voice resource is held yet it sends a request to the server and may
					// auto-assign one during dispose. The try/catch keeps a failed request from
					// stopping the dispose.
					if (this.VoiceResource != null)
					{
						VR = this.VoiceResource;
						if (VR.Conference != null && m_VoiceResourceAutoAssigned == true)
						{
							VRConference = this.VoiceResource.Conference;
						}
					}
				} // try
				catch (System.Exception ex)
				{
					Log.WriteException(ex, "ChannelResource::Dispose()");
				}


			} // lock




			if (Conference != null)
			{
				try
				{
					Conference.Remove(this);
				} // try
				catch (System.Exception ex)
				{
					Log.WriteException(ex, "ChannelResource::Dispose()");
				} // try...catch
			} // if


			// The auto assigned Voice Resource is removed from its Conference as well
			if (VRConference != null)
			{
				try
				{
					VRConference.Remove(VR);
				}
				catch (System.Exception ex)
				{
					Log.WriteException(ex, "ChannelResource::Dispose()");
				}
			}







			// Auto Assigned VoiceResource should end if we do
			// Helps keep user discipline - not that it matters much anyway
			try
			{
				// Dispose
				if (m_VoiceResource != null
					&& m_VoiceResourceAutoAssigned == true)
				{
					// Only an auto-assigned voice resource is disposed with the channel; one set
					// by the caller is left for the caller to dispose.
					m_VoiceResource.Dispose();
					m_VoiceResource = null;
				}
			}
			catch (System.Exception ex)
			{
				Log.WriteException(ex, "ChannelResource::Dispose()");
			}







			// Auto Assigned FaxResource should dispose itself if we do
			// Helps keep user discipline - not that it matters much anyway
			try
			{
				// Dispose
				if (m_FaxResource != null)
				{
					// The fax resource is disposed whether or not GetFaxResource was the one that
					// created it.
					m_FaxResource.Dispose();
					m_FaxResource = null;
				}
			}
			catch (System.Exception ex)
			{
				Log.WriteException(ex, "ChannelResource::Dispose()");
			}

			// Better call base...
			base.Dispose(disposing);
		} // Dispose()


		#region Answer
		/// <summary>
		/// Answers the Call.
		/// </summary>
		public void Answer()
		{
			// Minimum Size of 1024
			int size = 1024;

			VPacket vp = new VPacket(TelephonyLinkInfo.Guid, size, "ChannelResource.Answer.Invoke", 1);
			vp.DoneWriting();

			byte[] cmdRep = TelephonyServer.ExecuteCommandHelperAsync(vp.Buffer, "ChannelResource::Answer()");

			vp = VPacket.FromByteArray(cmdRep, "ChannelResource.Answer.Reply");
			int R = vp.Version;

			if (R == 1)
			{
				vp.DoneReading();
			}
			else
			{
				vp.DoneReading();
				throw new Exception("ChannelResource::Answer() Wrong Packet Version Received From Invocation.");
			}
		}
		#endregion

		/// <summary>
		/// Gets the fax resource associated with this channel resource.
		/// </summary>
		/// <returns></returns>
		public FaxResource GetFaxResource()
		{
			// The fax resource is cached after the first call. DropFaxResource clears it, so the
			// next call asks the server for a new one.
			if (m_FaxResource != null)
				return m_FaxResource;

			TelephonyLinkInfo tli = null;

			int size = 1024;
			VPacket vp = new VPacket(TelephonyLinkInfo.Guid, size, "ChannelResource.GetFaxResource.Invoke", 1);
			vp.DoneWriting();
			byte[] cmdRep = TelephonyServer.ExecuteCommandHelper(vp.Buffer, "ChannelResource::GetFaxResource()");
			vp = VPacket.FromByteArray(cmdRep, "ChannelResource.GetFaxResource.Reply");
			int R = vp.Version;

			if (R == 1)
			{
				tli = (TelephonyLinkInfo)vp.Deserialize();
				vp.DoneReading();
			}
			else
			{
				vp.DoneReading();
				throw new Exception("TelephonyServer::GetChannel() Wrong Packet Version Received From Invocation.");
			}

			Log.Write("Received TLI: " + tli.Guid.ToString());
			Log.Write("Received TLI: " + tli.TypeName);
			Log.Write("Received TLI: " + tli.Url);


			// Return FaxResource
			m_FaxResource = new FaxResource(TelephonyServer, tli);
			// The back-reference is set before the fax resource is returned, so callers never see
			// it without its channel.
			m_FaxResource.ChannelResource = this;

			return m_FaxResource;
		}

		/// <summary>
		/// Terminates an in process dial.
		/// </summary>
		public void StopDial()
		{
			// Minimum Size of 1024
			int size = 1024;

			VPacket vp = new VPacket(TelephonyLinkInfo.Guid, size, "ChannelResource.StopDial.Invoke", 1);
			vp.DoneWriting();

			byte[] cmdRep = TelephonyServer.ExecuteCommandHelper(vp.Buffer, "ChannelResource::StopDial()");

			vp = VPacket.FromByteArray(cmdRep, "ChannelResource.StopDial.Reply");
			int R = vp.Version;

			if (R == 1)
			{
				vp.DoneReading();
			}
			else
			{
				vp.DoneReading();
				throw new Exception("ChannelResource::StopDial() Wrong Packet Version Received From Invocation.");
			}
		} // StopDial()

		/// <summary>
		/// Sets the status of the ChannelResource for use with the VE Desktop Monitor.
		/// See <see cref="SetMonitorData"/>
		/// </summary>
		/// <param name="status">The label for the status wanted in VE Monitor.</param>
		public void SetMonitorStatus(string status)
		{
			// The "Status" key contains no space, so it passes the key check in SetMonitorData.
			SetMonitorData("Status", status, false);
		}

		/// <summary>
		/// Sets key/value pairs that can be displayed by the VE Desktop Monitor.
		/// </summary>
		/// <param name="key">The mandatory label for the data.  Cannot contain a space (' ').</param>
		/// <param name="value">The optional string to set for that label.  Can be null or empty string.</param>
		/// <param name="clearFlag">Whether or not to clear the existing monitor buffer.</param>
		public void SetMonitorData(string key, string value, bool clearFlag)
		{
			// Minimum Size of 1024
			int size = 1024;

			// The null check must come before Contains, which would otherwise throw on a null key.
			if (key == null)
				throw new ElementsException("Key cannot be null.");

			if (key.Contains(" "))
				throw new ElementsException("Key cannot contain a space.");


			// Must compute string variable size
			if (key != null)
				size += key.Length * 2;
			if (value != null)
				size += value.Length * 2;

			VPacket vp = new VPacket(TelephonyLinkInfo.Guid, size, "ChannelResource.SetMonitorData.Invoke", 1);
			vp.WriteNullableString(key);
			vp.WriteNullableString(value);
			vp.BinaryWriter.Write(clearFlag);
			vp.DoneWriting();

			byte[] cmdRep = TelephonyServer.ExecuteCommandHelper(vp.Buffer, "ChannelResource::SetMonitorData()");

			vp = VPacket.FromByteArray(cmdRep, "ChannelResource.SetMonitorData.Reply");
			int R = vp.Version;

			if (R == 1)
			{
				vp.DoneReading();
			}
			else
			{
				vp.DoneReading();
				throw new Exception("ChannelResource::SetMonitorData() Wrong Packet Version Received From Invocation.");
			}
		} // SetMonitorData()


        /// <summary>
        /// The billing information last set on this ChannelResource.
        /// </summary>
        private string m_BillingInformation = null;
		public string BillingInformation
		{
			get
			{
				return m_BillingInformation;

			}
			set
			{
				// Minimum Size of 1024
				int size = 1024;

				if (value != null)
					size += value.Length * 2;

				VPacket vp = new VPacket(TelephonyLinkInfo.Guid, size, "ChannelResource.BillingInformation.Set", 1);
				vp.WriteNullableString(value);
				vp.DoneWriting();

				byte[] cmdRep = TelephonyServer.ExecuteCommandHelper(vp.Buffer, "ChannelResource::BillingInformation()");

				vp = VPacket.FromByteArray(cmdRep, "ChannelResource.BillingInformation.Reply");
				int R = vp.Version;

				if (R == 1)
				{
					vp.DoneReading();

                    // We didn't throw, so this has been set..
                    m_BillingInformation = value;
		            
                }
				else
				{
					vp.DoneReading();
					throw new Exception("ChannelResource::BillingInformation() Wrong Packet Version Received From Invocation.");
				}
			} // set 
		} // BillingInformation


		/// <summary>
		/// Transfers the call to another Controller Application on a TelephonyServerInfo.
		/// If the target Application is not listening to TelephonyServer.NewCall events, this
		/// function will not return success!
		/// <para>After the other Application gets the TransferredEvent object, should destroy the
		/// target ChannelResource.</para>
		/// </summary>
		/// <param name="dnis">The dnis to transfer to.  Cannot be null or empty.</param>
		/// <param name="transferData">The data transferred to the target application.
		/// <para>If target controller does not support transferring data, the data will be dropped.</para></param>
		public void TransferApplication(string dnis, string transferData)
		{
			// Minimum Size of 1024
			int size = 1024;

			// An empty dnis is rejected here, while transferData may be null or empty and is
			// written as a nullable string.
			if (string.IsNullOrEmpty(dnis))
				throw new VoiceElements.Common.ElementsException("Dnis cannot be null or empty.");

			// Compute Variable Strings
			size += dnis.Length * 2;

			if (transferData != null)
				size += transferData.Length * 2;

			VPacket vp = new VPacket(TelephonyLinkInfo.Guid, size, "ChannelResource.TransferApplication.Invoke", 1);
			vp.WriteNullableString(dnis);
			vp.WriteNullableString(transferData);
			vp.DoneWriting();

			byte[] cmdRep = TelephonyServer.ExecuteCommandHelper(vp.Buffer, "ChannelResource::TransferApplication()");
			vp = VPacket.FromByteArray(cmdRep, "ChannelResource.TransferApplication.Reply");
			int R = vp.Version;

			if (R == 1)
			{
				vp.DoneReading();
			}
			else
			{
				vp.DoneReading();
				throw new Exception("ChannelResource.TransferApplication() Wrong packet version received from invocation.");
			}
		} // TransferApplication()





	} // ChannelResource
	#endregion // ChannelResource
} // VoiceElements.Client
