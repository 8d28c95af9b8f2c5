/*
 * Extension methods for shared button looks: ResetStyle puts a button's background back to the
 * blue used elsewhere, and ShowLoading swaps a control's content for a spinning icon sized to the
 * control's current height.
 */
using FontAwesome.WPF;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SoldaTo.Client.Windows.Desktop
{
    public static class GUIControlsExtensionMethods
    {
        public static void ResetStyle(this Button button)
        {
            var converter = new System.Windows.Media.BrushConverter();
            button.Background = (Brush)converter.ConvertFrom("#FF1154A5");
        }

        public static void ShowLoading(this ContentControl control)
        {
            ImageAwesome icon = new ImageAwesome();
            icon.Icon = FontAwesomeIcon.Spinner;
            icon.Spin = true;
            // Height and width both use ActualHeight so the spinner is square; before layout
            // ActualHeight is 0.
            icon.Height = control.ActualHeight;
            icon.Width = control.ActualHeight;
            control.Background = Brushes.Transparent;
            control.Content = icon;
        }
    }
}
