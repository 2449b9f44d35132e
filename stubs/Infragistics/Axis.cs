// Stand-in for the chart control's numeric axes: it draws nothing, it only holds the range the program sets.
using System.Windows.Controls;

namespace Infragistics.Controls.Charts
{
    /// <summary>
    /// Axis range holder. Both limits are NaN until set, which callers read as "not set yet".
    /// </summary>
    public class Axis : Control
    {
        public double MinimumValue { get; set; } = double.NaN;

        public double MaximumValue { get; set; } = double.NaN;
    }

    /// <summary>
    /// Horizontal numeric axis.
    /// </summary>
    public class NumericXAxis : Axis
    {
    }

    /// <summary>
    /// Vertical numeric axis.
    /// </summary>
    public class NumericYAxis : Axis
    {
    }
}
