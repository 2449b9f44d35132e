// Stand-in for the chart control's series: it draws nothing, it only holds what the program sets.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Infragistics.Controls.Charts
{
    /// <summary>
    /// One chart line. Visibility and Tag come from Control.
    /// </summary>
    public class Series : Control
    {
        public object Title { get; set; }

        public Brush Brush { get; set; }

        public double Thickness { get; set; }
    }

    /// <summary>
    /// A series of points read from ItemsSource through the X and Y member paths, plotted
    /// against a pair of numeric axes.
    /// </summary>
    public abstract class ScatterBase : Series
    {
        public string XMemberPath { get; set; }

        public string YMemberPath { get; set; }

        public IEnumerable ItemsSource { get; set; }

        /// <summary>
        /// Null means a solid line.
        /// </summary>
        public DoubleCollection DashArray { get; set; }

        public bool ShowDefaultTooltip { get; set; }

        public NumericXAxis XAxis { get; set; }

        public NumericYAxis YAxis { get; set; }

        public Legend Legend { get; set; }

        public DataTemplate LegendItemTemplate { get; set; }
    }

    /// <summary>
    /// Scatter series joined by straight lines.
    /// </summary>
    public class ScatterLineSeries : ScatterBase
    {
    }

    /// <summary>
    /// Scatter series joined by a smooth curve.
    /// </summary>
    public class ScatterSplineSeries : ScatterBase
    {
    }

    /// <summary>
    /// The series shown on a chart.
    /// </summary>
    public class SeriesCollection : ObservableCollection<Series>
    {
    }
}
