using System.Windows;

namespace SolsaRel.Win
{
    /// <summary>
    /// Dialog for the log folder, the sample limit and auto-stop; ProbeAppVM is its DataContext
    /// and saves the settings only when the dialog returns true.
    /// </summary>
    public partial class LogWindow : Window
    {
        public LogWindow()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
