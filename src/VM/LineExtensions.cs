using Infragistics.Controls.Charts;
using ETS.Base.Utils;
using System.Windows;
using System.Windows.Media;


namespace SolsaRel.VM
{
    static class LineExtensions
    {
        /// <summary>
        /// Only the brush and thickness are refreshed, so the dash pattern and title keep the
        /// values from CreateLineSeries.
        /// </summary>
        public static void UpdateLine(this Series l, SeriesStyle style)
        {
            l.Brush = style.CreateBrush();
            l.Thickness = style.LineStyle.Width;
        }
    }

    
}
