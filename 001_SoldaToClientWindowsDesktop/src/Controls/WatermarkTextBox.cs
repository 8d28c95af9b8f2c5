/*
 * A TextBox that shows grey placeholder text while it is empty and unfocused. The flag
 * _watermarkActive records whether Text currently holds the placeholder rather than user input.
 * The GotFocus and LostFocus handlers wired in the constructor switch between the two states
 * through RemoveWatermak and ApplyWatermark.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace SoldaTo.Client.Windows.Desktop.Controls
{
    public class WatermarkTextBox : TextBox
    {
        private string _watermarkText = "";
        private bool _watermarkActive = true;  

        //===========================================================================
        public string WatermarkText
        {
            get { return _watermarkText; }
            set { _watermarkText = value; }
        }
        //===========================================================================
        public bool WatermarkActive
        {
            get { return _watermarkActive; }
            set { _watermarkActive = value; }
        }

        //===========================================================================
        public WatermarkTextBox()
        {
            // _watermarkText is still empty at this point, so the box starts with empty grey text
            // until ApplyWatermark(string) supplies a placeholder.
            _watermarkActive = true;
            Text = _watermarkText;
            Foreground = Brushes.Gray;

            // remove the watermark when the text box gets focus
            this.GotFocus += (source, e) =>
            {
                RemoveWatermak();
            };

            // add the watermark back if the box is empty when focus is lost
            this.LostFocus += (source, e) =>
            {
                ApplyWatermark();
            };
        }
        //===========================================================================
        public void RemoveWatermak()
        {
            // Clears only while the placeholder is showing, so focusing a box that already holds
            // typed text leaves that text alone.
            if (_watermarkActive)
            {
                _watermarkActive = false;
                Text = "";
                Foreground = Brushes.Black;
            }
        }
        //===========================================================================
        public void ApplyWatermark()
        {
            // Example: focus the box, type nothing, then leave it. The flag is false and Text is
            // "", so the placeholder returns. If the user types "abc" instead, the text is black
            // and non-empty, so it stays. The grey test also lets ApplyWatermark(string) swap in a
            // new placeholder while the old one is still showing.
            if ((!_watermarkActive && string.IsNullOrEmpty(Text)) ||
                Foreground == Brushes.Gray)
            {
                _watermarkActive = true;
                Text = _watermarkText;
                Foreground = Brushes.Gray;
            }
        }
        //===========================================================================
        public void ApplyWatermark(string newText)
        {
            WatermarkText = newText;
            ApplyWatermark();
        }
        //===========================================================================
    }
}    
