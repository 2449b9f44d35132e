/*
 * Marker shapes for plotted data points.
 */
namespace SolsaRel.VM {
    public enum ShapeStyles { None, X, UpTriangle, DownTriangle, Box, Plus, Asterisk, Diamond, Circle, Dot }
}
