using System.Windows;
using System.Windows.Controls;

namespace SoldaTo.Uninstall
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Never shown, because App.xaml sets no StartupUri and startup always ends in Shutdown.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
