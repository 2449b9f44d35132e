// Stand-in for the chart control itself: it draws nothing, it only holds its series, axes and view.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Infragistics.Controls.Charts
{
    /// <summary>
    /// Chart holding its series and axes. WindowRect is the visible part of the chart as fractions
    /// of the full extent; (0, 0, 1, 1) shows everything.
    /// </summary>
    public class XamDataChart : Control
    {
        public XamDataChart()
        {
            Series = new SeriesCollection();
            Axes = new ObservableCollection<Axis>();
            WindowRect = new Rect(0.0, 0.0, 1.0, 1.0);
        }

        public SeriesCollection Series { get; }

        /// <summary>
        /// Get-only so that XAML adds its axis elements to this collection.
        /// </summary>
        public ObservableCollection<Axis> Axes { get; }

        public Rect WindowRect { get; set; }
    }
}
