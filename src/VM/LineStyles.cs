/*
 * Line dash patterns for a plotted series.
 */
namespace SolsaRel.VM {
    public enum LineStyles { Solid, Dash, Dot, DashDot, DashDotDot, NoLine };
}
