using System.Windows;

namespace SolsaRel.Win
{
    /// <summary>
    /// Dialog that edits one probe; its DataContext is the probe's view-model.
    /// </summary>
    public partial class ProbeConfigureWindow : Window
    {
        public ProbeConfigureWindow(object dataContext)
        {
            InitializeComponent();
            DataContext = dataContext;
        }

        /// <summary>
        /// Runs before the button's command; setting DialogResult closes the dialog.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
