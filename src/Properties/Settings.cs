using System.Configuration;

namespace SolsaRel.Properties {
    /// <summary>
    /// User-scoped settings of the program, stored in the user's configuration file by Save.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Two-letter code of the user interface language.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("en")]
        public string Language {
            get { return (string)this["Language"]; }
            set { this["Language"] = value; }
        }

        /// <summary>
        /// The probes, serialized as XML.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ProbeItems {
            get { return (string)this["ProbeItems"]; }
            set { this["ProbeItems"] = value; }
        }

        /// <summary>
        /// Milliseconds the polling thread sleeps between polls.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("100")]
        public int SampleRate {
            get { return (int)this["SampleRate"]; }
            set { this["SampleRate"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Frequency {
            get { return (string)this["Frequency"]; }
            set { this["Frequency"] = value; }
        }

        /// <summary>
        /// Seconds shown on the chart's time axis.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("30")]
        public int Span {
            get { return (int)this["Span"]; }
            set { this["Span"] = value; }
        }

        /// <summary>
        /// "auto" or a fixed maximum for the Y axis.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("auto")]
        public string YSpan {
            get { return (string)this["YSpan"]; }
            set { this["YSpan"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LogPath {
            get { return (string)this["LogPath"]; }
            set { this["LogPath"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1000")]
        public int LogMaxSamples {
            get { return (int)this["LogMaxSamples"]; }
            set { this["LogMaxSamples"] = value; }
        }
    }
}
