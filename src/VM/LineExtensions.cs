/*
 * Reapplies a SeriesStyle's brush and line width to an existing chart series; the dash pattern is
 * left as it was.
 */
using Infragistics.Controls.Charts;
using ETS.Base.Utils;
using System.Windows;
using System.Windows.Media;


namespace SolsaRel.VM
{
    static class LineExtensions
    {
        public static void UpdateLine(this Series series, SeriesStyle style)
        {
            series.Brush = style.CreateBrush();
            series.Thickness = style.LineStyle.Width;
        }
    }

    
}
