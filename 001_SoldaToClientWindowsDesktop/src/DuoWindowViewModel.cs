using System.ComponentModel;

namespace SoldaTo.Client.Windows.Desktop
{
    /// <summary>
    /// DuoWindow's state bound by its XAML: IsVisible shows the overlay while a request waits.
    /// </summary>
    public class DuoWindowViewModel : INotifyPropertyChanged
    {
        private bool _isVisible;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                _isVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
            }
        }
    }
}
