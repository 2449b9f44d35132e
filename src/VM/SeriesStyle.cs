/*
 * Groups the marker, line and legend styles of one chart series and turns them into Infragistics
 * scatter series. CreateLineSeries picks a line or spline series from LineType and binds it to the
 * X and Y members of the data. It then applies the brush from CreateBrush, the pattern from
 * CreateDashArray, the width and the legend title.
 */
using Infragistics.Controls.Charts;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;


namespace SolsaRel.VM
{
    public class SeriesStyle
    {
        public MarkerStyle MarkerStyle = new MarkerStyle();
        public LineStyle LineStyle = new LineStyle();
        public LegendStyle LegendStyle = new LegendStyle();

        public LineTypes LineType;

        public Brush CreateBrush()
        {
            // NoLine gives a transparent brush, so the series stays in the chart but draws
            // nothing.
            if (LineStyle.Style != LineStyles.NoLine)
                return new SolidColorBrush(LineStyle.Color);
            else
                return Brushes.Transparent;
        }

        public Series CreateLineSeries(string title, IEnumerable<XyPoint> data)
        {
            ScatterBase series = null;

            switch (LineType)
            {
                case LineTypes.Line:
                    series = new ScatterLineSeries();
                    break;
                case LineTypes.Spline:
                    series = new ScatterSplineSeries();
                    break;
            }

            series.XMemberPath = "X";
            series.YMemberPath = "Y";
            series.Title = title;
            // Tag keeps the given title even when the legend text below replaces Title.
            series.Tag = title;
            series.ItemsSource = data;


            series.Brush = CreateBrush();
            series.DashArray = CreateDashArray(LineStyle.Style);
            series.Thickness = LineStyle.Width;
            series.ShowDefaultTooltip = false;
            // With Description "Temp" and Description2 " (C)", the title becomes "Temp (C)"; with
            // an empty Description it becomes the given title followed by " (C)".
            if (LegendStyle.ShowOnLegend)
            {
                if (LegendStyle.Description.Length > 0)
                    series.Title = LegendStyle.Description;
                if (LegendStyle.Description2.Length > 0)
                    series.Title = series.Title + LegendStyle.Description2;
            }

            return series;
        }

        #region Static Methods

        static DoubleCollection CreateDashArray(LineStyles lineStyle)
        {
            // Solid, NoLine and any other style keep null, which leaves the line unbroken; the
            // numbers alternate dash and gap lengths, so 5, 2, 2, 2 means dash, gap, dot, gap.
            DoubleCollection dashArray = null;
            switch (lineStyle)
            {
                case LineStyles.Dash:
                    dashArray = new DoubleCollection { 5, 5 };
                    break;

                case LineStyles.Dot:
                    dashArray = new DoubleCollection { 2, 2 };
                    break;

                case LineStyles.DashDot:
                    dashArray = new DoubleCollection { 5, 2, 2, 2 };
                    break;

                case LineStyles.DashDotDot:
                    dashArray = new DoubleCollection { 5, 2, 2, 2, 2, 2 };
                    break;
            }
            return dashArray;
        }

        #endregion
    }
}
