/*
 * Marker settings for one series: shape, LineDrop flag, colour and size, which default to black
 * and 3.
 */
using static System.Windows.Media.Colors;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolsaRel.VM
{
    public class MarkerStyle
    {
        public ShapeStyles Shape;
        public bool LineDrop;
        public Color Color = Black;
        public int Size = 3;
    }
}
