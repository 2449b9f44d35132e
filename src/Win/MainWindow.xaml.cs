using SolsaRel.VM;
using System;
using System.Windows;

namespace SolsaRel.Win
{
    /// <summary>
    /// The start-up window: it creates the application view-model, hands it the chart, the two
    /// shared axes and the legend, and stops all probes when it closes.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly ProbeAppVM _vm;

        public MainWindow()
        {
            InitializeComponent();
            // The constructor only loads the saved probes; nothing on that path draws, so the
            // chart parts can be handed over right after it.
            _vm = new ProbeAppVM();
            _vm._chart = chart;
            _vm._sharedXAxis = xAxis;
            _vm._sharedYAxis = yAxis;
            _vm._xLegend = legend;
            DataContext = _vm;
            Closed += MainWindow_Closed;
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            _vm.Shutdown();
        }
    }
}
