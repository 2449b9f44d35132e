using System;

namespace SolsaRel.Model {
    /// <summary>
    /// One reading of a probe: the X, Y, Z and total field strengths and the time it was taken, in
    /// seconds. Public fields and a parameterless constructor keep it XmlSerializer-friendly.
    /// </summary>
    public class Datapoint {
        public double x;
        public double y;
        public double z;
        public double i;
        public double time;

        public Datapoint() { }

        public Datapoint(double x, double y, double z, double i, double time) {
            this.x = x;
            this.y = y;
            this.z = z;
            this.i = i;
            this.time = time;
        }

        /// <summary>
        /// Copies the readings, the time and the title.
        /// </summary>
        public Datapoint(Datapoint dp) : this(dp.x, dp.y, dp.z, dp.i, dp.time) {
            Title = dp.Title;
        }

        /// <summary>
        /// Label shown with the point, such as "Current" or "Max".
        /// </summary>
        public string Title { get; set; }

        public double X => x;
        public double Y => y;
        public double Z => z;
        public double I => i;

        /// <summary>
        /// The largest of x, y, z and i.
        /// </summary>
        public double max => Math.Max(Math.Max(x, y), Math.Max(z, i));

        /// <summary>
        /// Raises each of x, y, z and i to dp's value where dp's is larger; true when any rose.
        /// </summary>
        public bool Max(Datapoint dp) {
            bool changed = false;
            if (dp.x > x) { x = dp.x; changed = true; }
            if (dp.y > y) { y = dp.y; changed = true; }
            if (dp.z > z) { z = dp.z; changed = true; }
            if (dp.i > i) { i = dp.i; changed = true; }
            return changed;
        }
    }
}
