/*
 * Code-behind for a custom balloon shown by an H.NotifyIcon TaskbarIcon. It exposes header and
 * text as dependency properties for the XAML to bind. The constructor registers a balloon-closing
 * handler on the control. The close image asks the parent taskbar icon to close the balloon. When
 * the fade-out completes, the hosting Popup is closed and IsOpen turns false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using H.NotifyIcon;

namespace SoldaTo.Client.Windows.Desktop.Controls.NotificationControl
{
    /// <summary>
    /// Interaction logic for NotificationControl.xaml
    /// </summary>
    public partial class NotificationControl : UserControl
    {
        /// <summary>
        /// Both properties default to an empty string, so the balloon shows blank text until a
        /// value is set.
        /// </summary>
        public static readonly DependencyProperty BalloonTextProperty = DependencyProperty.Register("BalloonText", typeof(string), typeof(NotificationControl), new FrameworkPropertyMetadata(""));
        public static readonly DependencyProperty BalloonHeaderProperty = DependencyProperty.Register("BalloonHeader", typeof(string), typeof(NotificationControl), new FrameworkPropertyMetadata(""));

        public string BalloonText
        {
            get { return (string)GetValue(BalloonTextProperty); }
            set { SetValue(BalloonTextProperty, value); }
        }

        public string BalloonHeader
        {
            get { return (string)GetValue(BalloonHeaderProperty); }
            set { SetValue(BalloonHeaderProperty, value); }
        }

        /// <summary>
        /// True from construction and false only after OnFadeOutCompleted. Closing through imgClose
        /// alone does not change it.
        /// </summary>
        private bool isOpen;

        public NotificationControl()
        {
            InitializeComponent();
            TaskbarIcon.AddBalloonClosingHandler(this, OnBalloonClosing);
            isOpen = true;
        }

        private void OnBalloonClosing(object sender, RoutedEventArgs e)
        {
            e.Handled = true; //suppresses the popup from being closed immediately
        }

        private void imgClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TaskbarIcon tb = TaskbarIcon.GetParentTaskbarIcon(this);
            tb.CloseBalloon();
        }

        private void grid_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Requires the control's direct parent to be a Popup. Otherwise the cast throws
        /// InvalidCastException.
        /// </summary>
        private void OnFadeOutCompleted(object sender, EventArgs e)
        {
            var popup = (Popup)Parent;
            popup.IsOpen = false;
            isOpen = false;
        }
        public bool IsOpen => isOpen;
    }
}
