/*
 * Fills an about dialog from Branding constants, the assembly version and a device identifier, all
 * in the constructor. The identifier is kept in a field so the label's click handler copies
 * exactly the text shown, and the hyperlink handler launches the company link and reports failures
 * in a message box.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using SoldaTo.Client.Windows.Desktop.GUI;
using AlviZa.LogServiceBLL;
using AlviZa.MwdSystemBLL;

namespace SoldaTo.Client.Windows.Desktop
{
    public partial class AboutWindow : Window
    {
        string _deviceIdentifier;

        public AboutWindow()
        {
            InitializeComponent();

            this.Title = "About - " + Branding.ProgramNameWithoutVersion;

            var bc = new System.Windows.Media.BrushConverter();
            this.Background = (System.Windows.Media.Brush)bc.ConvertFrom(Branding.BackgroundColor);

            string version = String.Format("{0}", typeof(App).Assembly.GetName().Version);
            labelVersion.Content = string.Format(Branding.ShortProgramNameWithVersion, version);

            labelCopyright.Content = Branding.CopyRight;

            this.CompanyHyperlink.Inlines.Add(Branding.CompanyHyperLinkName);

            this.logoImage.Source = new CustomUI().LoginLogo;
            var iconPath = String.Format("pack://application:,,,{0}", Branding.ProgramIcon);
            var iconUri = new Uri(iconPath, UriKind.RelativeOrAbsolute);
            this.Icon = BitmapFrame.Create(iconUri);

            MwdSystem mwdSystem = new MwdSystem();
            // A null identifier becomes an empty string, so both the label text and the later
            // clipboard copy get an empty value rather than null.
            _deviceIdentifier = mwdSystem?.GetDeviceId2() ?? string.Empty;
            lblDeviceIdentifier.Content = "Device Identifier: " + _deviceIdentifier;
            labelCopyright.Content = "Copyright © Dalradex LLC SoldaTo.  All rights reserved.";
        }
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(Branding.CompanyHyperLinkName);
            }
            catch (Win32Exception win32Exception)
            {
                // Only this error code is logged and shown. Any other Win32Exception is still
                // caught by this clause, so the general handler below never sees it and nothing is
                // reported.
                if (win32Exception.ErrorCode == -2147467259)
                {
                    Log.LogException(win32Exception, "");
                    MessageBox.Show(string.Format("{0}", win32Exception.Message), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "");
                MessageBox.Show(string.Format("{0}", ex.Message), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void lblDeviceIdentifier_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Clipboard.SetText(_deviceIdentifier);
            MessageBox.Show(String.Format("{0}", "Device ID has been copied to Clipboard"), "SoldaTo", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
