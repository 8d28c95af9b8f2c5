using System.Windows.Controls;

namespace SoldaTo.Client.Windows.Desktop.Controls
{
    /// <summary>
    /// Interaction logic for MountControl.xaml
    /// </summary>
    public partial class MountControl : UserControl
    {
        /// <summary>
        /// Layout is defined entirely in XAML, with no code-behind logic.
        /// </summary>
        public MountControl()
        {
            InitializeComponent();
        }
    }
}
