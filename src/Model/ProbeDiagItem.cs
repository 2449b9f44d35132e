/*
 * Plain property bag for one probe's identity and state readings, with no logic or checks of its
 * own, so any value assigned is kept as given.
 */
namespace SolsaRel.Model {
    /// <summary>
    /// Diagnostics read from a probe by ProbeItem.QueryDiagnostics.
    /// </summary>
    public class ProbeDiagItem {
        public string Name { get; set; }
        public string ID { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// Kept as text, unlike the numeric readings below it.
        /// </summary>
        public string Frequency { get; set; }
        public double Temperature { get; set; }
        public double Voltage { get; set; }
        public double LaserCurrent { get; set; }
        public double LaserTemperature { get; set; }
        public int Points { get; set; }
        public int SampleRate { get; set; }
    }
}
