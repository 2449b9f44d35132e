using System;

namespace SolsaRel.Model {
    /// <summary>
    /// Application-wide settings, kept in Properties.Settings.Default, and notification of added
    /// and removed probes.
    /// </summary>
    public class ProbeApp {
        public event EventHandler<object> ItemAdded;
        public event EventHandler<object> ItemRemoved;

        /// <summary>
        /// Milliseconds between polls.
        /// </summary>
        public int SampleRate {
            get { return Properties.Settings.Default.SampleRate; }
            set { Properties.Settings.Default.SampleRate = value; }
        }

        /// <summary>
        /// Seconds shown on the chart's time axis.
        /// </summary>
        public int Span {
            get { return Properties.Settings.Default.Span; }
            set { Properties.Settings.Default.Span = value; }
        }

        public int LogMaxSamples {
            get { return Properties.Settings.Default.LogMaxSamples; }
            set { Properties.Settings.Default.LogMaxSamples = value; }
        }

        public string Frequency {
            get { return Properties.Settings.Default.Frequency; }
            set { Properties.Settings.Default.Frequency = value; }
        }

        /// <summary>
        /// "auto" or a fixed maximum for the Y axis.
        /// </summary>
        public string YSpan {
            get { return Properties.Settings.Default.YSpan; }
            set { Properties.Settings.Default.YSpan = value; }
        }

        public string LogPath {
            get { return Properties.Settings.Default.LogPath; }
            set { Properties.Settings.Default.LogPath = value; }
        }

        public void Add(object item) {
            ItemAdded?.Invoke(this, item);
        }

        public void Remove(object item) {
            ItemRemoved?.Invoke(this, item);
        }
    }
}
