using System.Reflection;
using System.Windows;

namespace SolsaRel.Win
{
    /// <summary>
    /// Shows the program's title and its assembly version.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            versionText.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
