/*
 * Whether a series is drawn straight or smoothed.
 */
namespace SolsaRel.VM {
    public enum LineTypes { Line, Spline }
}
