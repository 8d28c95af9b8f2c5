using System.Windows.Forms;

namespace SoldaTo.Installer.Offline.BLL
{
    /// <summary>
    /// Shows the installer's steps on the form's progress bar and label. Until Init, or while
    /// Enabled is false (the uninstall path has no form), the calls do nothing.
    /// </summary>
    public static class ProgressBar
    {
        private static System.Windows.Forms.ProgressBar _bar;
        private static Label _label;

        public static bool Enabled { get; set; }

        public static void Init(System.Windows.Forms.ProgressBar bar, Label label)
        {
            _bar = bar;
            _label = label;
        }

        public static void NextStep(string message)
        {
            if (!Enabled || _bar == null) return;
            _bar.PerformStep();
            UpdateMessage(message);
        }

        public static void AddProgressIncrement(int value)
        {
            if (!Enabled || _bar == null) return;
            _bar.Increment(value);
            _bar.Refresh();
        }

        public static void UpdateMessage(string message)
        {
            if (!Enabled || _label == null) return;
            _label.Text = message;
            _label.Refresh();
        }
    }
}
