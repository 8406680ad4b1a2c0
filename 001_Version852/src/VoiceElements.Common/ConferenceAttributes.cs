using System;
using System.IO;

namespace VoiceElements.Common
{
   /// <summary>
   /// Made up of the following DVSRL 3.0 pipeline components:
   /// CTRLATTEN_CLASS, MSPROCESS_CLASS, CTRLCLAMP_CLASS, ECUECHO_CLASS, DTISIM_CLASS, SRL_DFE_CLASS, SRL_SEXE_CLASS
   /// </summary>
   public enum ConfereeType
   {
      /// <summary>
      /// CTRLATTEN_CLASS
      /// </summary>
      Normal,
      /// <summary>
      /// CTRLATTEN_CLASS, MSPROCESS_CLASS
      /// OR
      /// CTRLATTEN_CLASS, MSPROCESS_CLASS, CTRLCLAMP_CLASS
      /// </summary>
      Coach,
      /// <summary>
      /// CTRLATTEN_CLASS, ECUECHO_CLASS, DTISIM_CLASS
      /// OR
      /// CTRLATTEN_CLASS, ECUECHO_CLASS, DTISIM_CLASS, SRL_DFE_CLASS
      /// OR
      /// CTRLATTEN_CLASS, ECUECHO_CLASS, DTISIM_CLASS, SRL_SEXE_CLASS
      /// </summary>
      Pupil
   }

   public enum ConfereeMode
   {
      Normal,
      ListenOnly,
      TransmitOnly,
      Broadcast
   }

	/// <summary>
	/// Conferencing Attendance Type (for detailed status)
	/// </summary>
	public enum ConferenceAttendance
	{
		/// <summary>
		/// Not in the conference
		/// </summary>
		None,
		/// <summary>
		/// In the conference as a participant
		/// </summary>
		Participant,
		/// <summary>
		/// Monitoring the conference.
		/// </summary>
		Monitor
	}

	/// <summary>
	/// The conference notify mode.
	/// </summary>
	[Flags]
	public enum ConferenceNotifyMode
	{
		/// <summary>
		/// Normal notify mode.
		/// </summary>
		Normal = 0,
		/// <summary>
		/// Notifications are sent.
		/// </summary>
		On = 1,
		/// <summary>
		/// Notifications of new talkers are sent.
		/// </summary>
		NewTalkersOnly = 2,
		/// <summary>
		/// Notifications are turned off.
		/// </summary>
		Off = 4
	}

   /// <summary>
   /// Attributes of each conferee
   /// </summary>
   public class ConferenceAttributes
   {
      //***************************************************************************************
      // Debug
      //***************************************************************************************
      #region Debug

      /// <summary>
      /// You do not need to create this object explicitly.  It will be created automatically
      /// by the conferee.  It is provided here only so you can modify the attributes
      /// dynamically.
      /// </summary>
      public ConferenceAttributes()
      {
      }
      #endregion

      //***************************************************************************************
      // Methods
      //***************************************************************************************
      #region Methods
		private const int m_Version = 1;

		/// <summary>
		/// Builds a new instance from the layout written by Serialize. Fields are read in exactly
		/// the order they are written, so both methods must change together. The instance has no
		/// owner, so later property changes are never reported.
		/// </summary>
		public static ConferenceAttributes DeSerialize(BinaryReader br)
		{
			ConferenceAttributes ret = new ConferenceAttributes();

			// The leading version lets newer layouts add fields behind a version check. A value
			// below 1 skips every read and returns the defaults, with AutomaticGainControl true
			// and everything else zero or false.
			int version = br.ReadInt32();

			// A version above 1 still reads only these fields. Anything a newer writer appended
			// after them is left unread in the stream.
			if (version >= 1)
			{
				// Assigning the fields directly bypasses the setters, so the volume range checks
				// are not applied and no change notification is raised. The enum casts accept any
				// Int32.
				ret.m_AbsoluteVolume = br.ReadInt32();
				ret.m_AutomaticGainControl = br.ReadBoolean();
				ret.m_ConfereeMode = (ConfereeMode)br.ReadInt32();
				ret.m_ConfereeType = (ConfereeType)br.ReadInt32();
				ret.m_DigitalFrontEnd = br.ReadBoolean();
				ret.m_EchoCancellation = br.ReadBoolean();
				ret.m_MemberToneClamp = br.ReadBoolean();
				ret.m_Moderator = br.ReadBoolean();
				ret.m_RelativeCurrentVolume = br.ReadInt32();
				ret.m_TariffTone = br.ReadBoolean();
			}

			return ret;
		}
      #endregion

      //***************************************************************************************
      // Properties
      //***************************************************************************************
      #region Properties
      bool m_Moderator;
      ConfereeType m_ConfereeType;
      ConfereeMode m_ConfereeMode;
      bool m_EchoCancellation;
      /// <summary>
      /// This is the only field that does not default to zero or false, and DeSerialize relies on
      /// it when the version is below 1.
      /// </summary>
      bool m_AutomaticGainControl = true;
      bool m_MemberToneClamp;
      bool m_TariffTone;
      bool m_DigitalFrontEnd;
      int m_AbsoluteVolume;
      int m_RelativeCurrentVolume;
      /// <summary>
      /// Held weakly so these attributes do not keep the monitor alive. Once it is collected,
      /// notifications silently stop.
      /// </summary>
      WeakReference m_Owner;

      /// <summary>
      /// The moderator is the person in control of the conference. If the moderator
      /// disconnects from the conference, the conference terminates. If one or more conferees
      /// are marked as moderators, then the conference ends when any one of them disconnects.
      /// Default is False.
      /// </summary>
      public bool Moderator
      {
         set
         {
            // Assigning the current value returns early, so the monitor is told only about real
            // changes. Every setter below follows the same rule.
            if (m_Moderator == value)
            {
               return;
            }

            m_Moderator = value;
            PropertyChanged("Moderator");
         }
         get
         {
            return m_Moderator;
         }
      }

      /// <summary>
      /// Type of conference filter(s) that are included in the conference pipeline.
      /// Default is Normal.
      /// </summary>
      public ConfereeType ConfereeType
      {
         set
         {
            if (m_ConfereeType == value)
            {
               return;
            }
            m_ConfereeType = value;
            PropertyChanged("ConfereeType");
         }
         get
         {
            return m_ConfereeType;
         }
      }

      /// <summary>
      /// Parameter used to specify the way the conferee is connected.
      /// Default is Normal.
      /// </summary>
      public ConfereeMode ConfereeMode
      {
         set
         {
            if (m_ConfereeMode == value)
            {
               return;
            }
            
            m_ConfereeMode = value;
            PropertyChanged("ConfereeMode");
         }
         get
         {
            return m_ConfereeMode;
         }
      }

      /// <summary>
      /// Indicates whether echo cancellation is applied to the transmitted signal. If true,
      /// echo cancellation is performed. Default is False.
      /// </summary>
      public bool EchoCancellation
      {
         set
         {
            if (m_EchoCancellation == value)
            {
               return;
            }

            m_EchoCancellation = value;
            PropertyChanged("EchoCancellation");
         }
         get
         {
            return m_EchoCancellation;
         }
      }

      /// <summary>
      /// Indicates whether Automatic Gain Control (AGC) is applied to the transmitted signal.
      /// If true, AGC is performed. Default is True.
      /// </summary>
      public bool AutomaticGainControl
      {
         set
         {
            if (m_AutomaticGainControl == value)
            {
               return;
            }
            
            m_AutomaticGainControl = value;
            PropertyChanged("AutomaticGainControl");
         }
         get
         {
            return m_AutomaticGainControl;
         }
      }

      /// <summary>
      /// Indicates whether the MemberToneClamp filter is applied to the transmitted signal.
      /// If true, the filter is included in the conference pipeline. MemberToneClamp is used
      /// to reduce the risk of inappropriate conference language. Default is False.
      /// </summary>
      public bool MemberToneClamp
      {
         set
         {
            if (m_MemberToneClamp == value)
            {
               return;
            }

            m_MemberToneClamp = value;
            PropertyChanged("MemberToneClamp");
         }
         get
         {
            return m_MemberToneClamp;
         }
      }

      /// <summary>
      /// Indicates whether the participant tariff tone is applied to other conferees. If
      /// true, the tariff tone is enabled. Default is False.
      /// </summary>
      public bool TariffTone
      {
         set
         {
            if (m_TariffTone == value)
            {
               return;
            }
            m_TariffTone = value;
            PropertyChanged("TariffTone");
         }
         get
         {
            return m_TariffTone;
         }
      }

      /// <summary>
      /// Indicates whether the digital tone detection filter is applied to the transmitted
      /// signal. If true, the tone detection filter is included in the conference pipeline.
      /// Default is False.
      /// </summary>
      public bool DigitalFrontEnd
      {
         set
         {
            if (m_DigitalFrontEnd == value)
            {
               return;
            }
            m_DigitalFrontEnd = value;
            PropertyChanged("DigitalFrontEnd");
         }
         get
         {
            return m_DigitalFrontEnd;
         }
      }

      /// <summary>
      /// This is the same functionality that is provided by the SetAbsoluteVolume method.
      /// Absolute volume, in dB, to be applied immediately after joining. Valid values are -24
      /// to +12. Default is 0.
      /// </summary>
      public int AbsoluteVolume
      {
         set
         {
            if (m_AbsoluteVolume == value)
            {
               return;
            }
            // The equality check runs first, so assigning the current value never throws even if
            // it were out of range. A rejected value leaves the field unchanged and raises no
            // notification.
            if (value < -24 || value > 12)
            {
               throw new ElementsException("AbsoluteVolume must be between -24 and +12 DB!");
            }

            m_AbsoluteVolume = value;
            PropertyChanged("AbsoluteVolume");
         }
         get
         {
            return m_AbsoluteVolume;
         }
      }

      /// <summary>
      /// This is the same functionality that is provided by the SetRelativeVolume method.
      /// Relative volume, in dB, of the subject conferee as it applies to other conferees.
      /// Valid values are -36 to +36. Default is 0.
      /// </summary>
      public int RelativeCurrentVolume
      {
         set
         {
            if (m_RelativeCurrentVolume == value)
            {
               return;
            }
            if (value < -36 || value > 36)
            {
               throw new ElementsException("RelativeCurrentVolume must be between -36 and +36 DB!");
            }

            m_RelativeCurrentVolume = value;
            PropertyChanged("RelativeCurrentVolume");
         }
         get
         {
            return m_RelativeCurrentVolume;
         }
      }
      #endregion

      #region IObjectMonitor Members

      /// <summary>
      /// Passing null leaves the owner unset, so every PropertyChanged call becomes a no-op.
      /// </summary>
      public ConferenceAttributes( IObjectMonitor iom)
		{
            if (iom == null)
			{
				return;
			}
            m_Owner = new WeakReference(iom);

         
      }

      void PropertyChanged(string  prop)
      {
         if (m_Owner == null)
         {
            return;
         }
         // The target is read once into a local, so a collection between the null check and the
         // call cannot break the call.
         IObjectMonitor iom = (IObjectMonitor)m_Owner.Target;

         if (iom == null)
         {
            return;
         }
         iom.PropertyChanged(this, prop);
      }

		/// <summary>
		/// Enums are written as Int32 and booleans as single bytes. The field order here is the
		/// contract with DeSerialize. Raise m_Version whenever this layout changes.
		/// </summary>
		public void Serialize(BinaryWriter bw)
		{
			bw.Write(m_Version);

			bw.Write(m_AbsoluteVolume);
			bw.Write(m_AutomaticGainControl);
			bw.Write((int)m_ConfereeMode);
			bw.Write((int)m_ConfereeType);
			bw.Write(m_DigitalFrontEnd);
			bw.Write(m_EchoCancellation);
			bw.Write(m_MemberToneClamp);
			bw.Write(m_Moderator);
			bw.Write(m_RelativeCurrentVolume);
			bw.Write(m_TariffTone);
		}

      #endregion
   }
}
