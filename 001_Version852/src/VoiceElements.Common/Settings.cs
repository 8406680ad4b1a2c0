//------------------------------------------------------------------------------
// Settings of VoiceElements.Common.  The defaults below apply unless the
// application's config file holds an applicationSettings section named
// VoiceElements.Properties.Settings.
//------------------------------------------------------------------------------

namespace VoiceElements.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one instance so that reads from several threads go through a
        /// single lock. Default hands out that same instance to every caller.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        /// <summary>
        /// All four settings are application scoped and have only getters. Their values come from
        /// the config section or, failing that, from the DefaultSettingValue text.
        /// </summary>
        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int LoggingFileSizeMB
        {
            get
            {
                // The base indexer has already turned the stored text into the property's type, so
                // this cast unboxes an int. With no config entry the value is 10.
                return ((int)(this["LoggingFileSizeMB"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int LoggingFileHistoryCount
        {
            get
            {
                return ((int)(this["LoggingFileHistoryCount"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public int ThreadPoolMax
        {
            get
            {
                // Defaults to 100, against ThreadPoolMin's default of 10. The two settings are
                // read independently, and nothing in this class relates one to the other.
                return ((int)(this["ThreadPoolMax"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int ThreadPoolMin
        {
            get
            {
                return ((int)(this["ThreadPoolMin"]));
            }
        }
    }
}
