// Stand-in for the chart control's legend: it draws nothing; series only keep a reference to it.
using System.Windows.Controls;

namespace Infragistics.Controls.Charts
{
    /// <summary>
    /// Legend that series point at; it has no members of its own.
    /// </summary>
    public class Legend : Control
    {
    }
}
