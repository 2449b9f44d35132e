/*
 * Line settings for one series; SeriesStyle turns Style, Color and Width into the brush, dash
 * pattern and thickness.
 */
using System.Windows.Media;
using static System.Windows.Media.Colors;

namespace SolsaRel.VM
{
    public class LineStyle
    {
        public LineStyles Style;
        public bool Filled;
        public Color Color = Blue;
        public int Width = 1;
        public bool ShowAll = true;
    }
}
