/*
 * Shows a WPF window where the user picks one of their Duo devices and authenticates by push, SMS,
 * phone call or passcode through an IDuoServer. Choosing a device enables only the buttons its
 * capabilities list. Each button sends an Auth request in async mode and, if the reply is valid,
 * polls AuthStatus with the returned txid until the result is no longer Waiting. On Allow the
 * window sets Authenticated and TxID and closes, and the caller reads those properties afterwards.
 * Push, SMS and call poll on a worker thread; the passcode path polls on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Linq;
using AlviZa.LogServiceBLL;
using SoldaTo.Client.Windows.Desktop.BLL;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Threading;
using SoldaTo.Client.Windows.Desktop.Controls;
using System.Collections.Generic;

namespace SoldaTo.Client.Windows.Desktop
{
    public partial class DuoWindow : Window
    {
        /// <summary>
        /// Written from the polling loops, on a worker thread for push, SMS and call, and read by
        /// the caller through Authenticated and TxID after the window closes.
        /// </summary>
        private bool _authenticated = false;
        private string _txId = string.Empty;

        /// <summary>
        /// Also set as the DataContext; BtnPush_Click toggles its IsVisible to show and hide a
        /// popup.
        /// </summary>
        public DuoWindowViewModel ViewModel { get; set; }

        private List<Device> _devices { get; set; }
        private IDuoServer _duoServer { get; set; }
        private string _username { get; set; }

        public string TxID
        {
            get { return _txId; }
        }

        public bool Authenticated
        {
            get { return _authenticated; }
            set { _authenticated = value; }
        }

        /// <summary>
        /// Devices must be non-null and non-empty, because _devices[0] is read directly: a null
        /// list throws NullReferenceException and an empty list throws ArgumentOutOfRangeException.
        /// </summary>
        public DuoWindow(List<Device> Devices, IDuoServer DuoServer, string Username)
        {
            BrushConverter bc = new BrushConverter();
            this.Background = (Brush)bc.ConvertFrom("#FFDCE5E8");

            _devices = Devices;
            _duoServer = DuoServer;
            _username = Username;

            //Set all parameters before InitializeComponent is called. It uses the parameters during init

            InitializeComponent();

            Log.LogInformation("DowWindow, set devices");
            string hasDevices = _devices != null ? "Has Devices": "No Devices (null)";
            Log.LogInformation("Devices: " + hasDevices);

            cbDevices.ItemsSource = _devices;
            cbDevices.SelectedIndex = 0;

            // Enables the buttons for the first device so they match the initial combo box
            // selection.
            Device selectedDevice = _devices[0];
            AddAuthMethods(selectedDevice);

            // DataContext is assigned after InitializeComponent, so bindings to the view model
            // resolve only from this point.
            ViewModel = new DuoWindowViewModel(); 
            DataContext = ViewModel;
        }

        /// <summary>
        /// Resets push, SMS and call to disabled, then re-enables each one whose capability string
        /// is in the device's list. For example, capabilities ["push","sms"] leave only the call
        /// button disabled. The passcode button is only set to disabled here, when capabilities is
        /// null, and this method never enables it.
        /// </summary>
        private void AddAuthMethods(Device selectedDevice)
        {
            Log.LogInformation("DuoWindow, AddAuthMethods");
            string hasDevice = selectedDevice != null ? "Has Device" : "No Device (null)";
            Log.LogInformation("Deivce: " + hasDevice);
            Log.LogInformation("Deivce Information: ");
            // Callers pass non-null devices: the constructor passes _devices[0], and the selection
            // handler checks for null first.
            Log.LogInformation(selectedDevice.ToString());

            btnPush.IsEnabled = false;
            btnSms.IsEnabled = false;
            btnCall.IsEnabled = false;

            if (null == selectedDevice.capabilities)
            {
                Log.LogInformation("DuoWindow, Device has no capabilities");
                btnPasscodeSubmit.IsEnabled = false;
            }
            else
            {
                Log.LogInformation("DuoWindow, Device has capabilities");
                if (selectedDevice.capabilities.Contains(DuoDeviceCapabilityType.Push))
                {
                    Log.LogInformation("PUSH");
                    btnPush.IsEnabled = true;
                }
                if (selectedDevice.capabilities.Contains(DuoDeviceCapabilityType.Sms))
                {
                    Log.LogInformation("SMS");
                    btnSms.IsEnabled = true;
                }
                if (selectedDevice.capabilities.Contains(DuoDeviceCapabilityType.Phone))
                {
                    Log.LogInformation("PHONE");
                    btnCall.IsEnabled = true;
                }

            }
        }

        /// <summary>
        /// Sends an SMS request to the selected device with a blocking Auth call on the UI thread,
        /// then hands the polling to WaitForAuthStatus. A reply that is not Valid ends the handler
        /// with no further action.
        /// </summary>
        private void BtnSms_Click(object sender, RoutedEventArgs e)
        {
            Log.LogInformation("DuoWindow, Authenticate by SMS");

            // SelectedValue goes through Convert.ToString, so an empty selection sends an empty
            // string rather than null.
            DuoAuthResponse duoAuthResponse = _duoServer.Auth(true, _username, DuoAuthFactorType.Sms, System.Convert.ToString(cbDevices.SelectedValue), string.Empty);

            if (true == duoAuthResponse.Valid)
            {
                // Track the login process
                string txId = duoAuthResponse.response.txid;

                // Polled until success or cancelation, without blocking the window
                WaitForAuthStatus(txId);
            }
        }

        /// <summary>
        /// Shows the popup through the view model before the blocking Auth call, polls on a task,
        /// and hides the popup from the dispatcher once the result leaves Waiting. If Auth is not
        /// Valid, this method does not hide the popup again.
        /// </summary>
        private void BtnPush_Click(object sender, RoutedEventArgs e)
        {
            Log.LogInformation("DuoWindow, Authenticate by PUSH");

            // Set the visibility of the popup here
            DuoWindowViewModel viewModel = DataContext as DuoWindowViewModel;
            if (viewModel != null) viewModel.IsVisible = true;

            DuoAuthResponse duoAuthResponse = _duoServer.Auth(true, _username, DuoAuthFactorType.Push, System.Convert.ToString(cbDevices.SelectedValue), string.Empty);

            if (true == duoAuthResponse.Valid)
            {
                // Track the login process
                string txId = duoAuthResponse.response.txid;

                DuoAuthStatusResponse duoAuthStatusResponse = null;

                // Wait here until success or cancelation
                Task.Factory.StartNew(() =>
                {
                    // The loop condition reads response.result even when Valid is false, so every
                    // reply must carry a response object. A Deny ends the loop because its result
                    // is not Waiting.
                    do
                    {
                        duoAuthStatusResponse = _duoServer.AuthStatus(txId);

                        if (true == duoAuthStatusResponse.Valid)
                        {
                            if (duoAuthStatusResponse.response.result == DuoAuthResultType.Allow)
                            {
                                _authenticated = true;
                                _txId = txId;

                                // Close must run on the UI thread, so it is invoked synchronously
                                // through the dispatcher at Send priority. The loop then ends
                                // because the result is Allow.
                                this.Dispatcher.Invoke(DispatcherPriority.Send, new Action
                                (
                                    delegate
                                    {
                                        Close();
                                    }
                                ));

                            }
                            else if (duoAuthStatusResponse.response.result == DuoAuthResultType.Deny)
                            {
                                // This MessageBox is shown from the worker thread, whereas
                                // WaitForAuthStatus shows its Deny message through the dispatcher.
                                MessageBox.Show(string.Format("Message: {0}", duoAuthStatusResponse.response.status_msg), "Duo Deny Info", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            else
                            {
                                // Waits 100 ms between polls. The polling repeats for as long as
                                // the result is Waiting, with no limit on the number of requests.
                                Thread.Sleep(100);
                            }
                        }
                    } while (duoAuthStatusResponse.response.result == DuoAuthResultType.Waiting);

                    // Runs after every exit from the loop, whether Allow or Deny, to hide the
                    // popup shown at the start.
                    this.Dispatcher.Invoke(DispatcherPriority.Send, new Action
                    (
                        delegate
                        {
                            DuoWindowViewModel viewModel = DataContext as DuoWindowViewModel;
                            if (viewModel != null) viewModel.IsVisible = false;
                        }
                    ));

                });
            }
        }

        /// <summary>
        /// Submits the typed passcode and polls AuthStatus on the UI thread, including the 100 ms
        /// sleeps, so the window does not respond until the result leaves Waiting.
        /// </summary>
        private void btnPasscodeSubmit_Click(object sender, RoutedEventArgs e)
        {
            Log.LogInformation("DuoWindow,Submit pass code");

            DuoAuthResponse duoAuthResponse = _duoServer.Auth(true, _username, DuoAuthFactorType.Passcode, System.Convert.ToString(cbDevices.SelectedValue), txtPasscode.Text);

            if (true == duoAuthResponse.Valid)
            {
                // Track the login process
                string txId = duoAuthResponse.response.txid;

                DuoAuthStatusResponse duoAuthStatusResponse = null;

                // Wait here until success or cancelation
                do
                {
                    duoAuthStatusResponse = _duoServer.AuthStatus(txId);

                    if (true == duoAuthStatusResponse.Valid)
                    {
                        if (duoAuthStatusResponse.response.result == DuoAuthResultType.Allow)
                        {
                            _txId = txId;
                            _authenticated = true;

                            // Calls Close directly because this loop already runs on the UI
                            // thread. The loop then ends because the result is Allow.
                            Close();
                        }
                        else if (duoAuthStatusResponse.response.result == DuoAuthResultType.Deny)
                        {
                            MessageBox.Show(string.Format("Message: {0}", duoAuthStatusResponse.response.status_msg), "Duo Deny Info", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                } while (duoAuthStatusResponse.response.result == DuoAuthResultType.Waiting);
            }
        }

        /// <summary>
        /// Same flow as BtnSms_Click but with the phone factor, so Duo calls the selected device.
        /// </summary>
        private void btnCall_Click(object sender, RoutedEventArgs e)
        {
            Log.LogInformation("DuoWindow, Authenticate by CALL");

            DuoAuthResponse duoAuthResponse = _duoServer.Auth(true, _username, DuoAuthFactorType.Phone, System.Convert.ToString(cbDevices.SelectedValue), string.Empty);

            if (true == duoAuthResponse.Valid)
            {
                // Track the login process
                string txId = duoAuthResponse.response.txid;

                // Polled until success or cancelation, without blocking the window
                WaitForAuthStatus(txId);
            }
        }

        /// <summary>
        /// Polls the transaction's status on a worker thread, so the window stays responsive, until
        /// it is no longer waiting: Allow closes the window, Deny shows Duo's message.
        /// </summary>
        private void WaitForAuthStatus(string txId)
        {
            DuoAuthStatusResponse duoAuthStatusResponse = null;

            Task.Factory.StartNew(() =>
            {
                do
                {
                    // Each pass makes one blocking request on the worker thread. Any result other
                    // than Allow or Deny sleeps 100 ms before the loop condition is checked, so
                    // Waiting, Waiting, Allow means three requests and two sleeps.
                    duoAuthStatusResponse = _duoServer.AuthStatus(txId);

                    if (true == duoAuthStatusResponse.Valid)
                    {
                        if (duoAuthStatusResponse.response.result == DuoAuthResultType.Allow)
                        {
                            _authenticated = true;
                            // Both fields are set before Close, so they are in place when the
                            // caller reads them after the window closes.
                            _txId = txId;

                            this.Dispatcher.Invoke(new Action(() => Close()));
                        }
                        else if (duoAuthStatusResponse.response.result == DuoAuthResultType.Deny)
                        {
                            // Copies the message into a local, so the dispatcher delegate captures
                            // a string rather than the response variable that the loop reassigns.
                            string statusMsg = duoAuthStatusResponse.response.status_msg;
                            this.Dispatcher.Invoke(new Action(() => MessageBox.Show(string.Format("Message: {0}", statusMsg), "Duo Deny Info", MessageBoxButton.OK, MessageBoxImage.Information)));
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                } while (duoAuthStatusResponse.response.result == DuoAuthResultType.Waiting);
            });
        }

        /// <summary>
        /// Looks up the chosen device by its id. If none matches, for example when an empty
        /// selection gives "", the buttons keep their previous state.
        /// </summary>
        private void cbDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Log.LogInformation("DuoWindow, Device selection changed");
            string deviceId = System.Convert.ToString(cbDevices.SelectedValue);

            Device selectedDevice = _devices.FirstOrDefault(d => d.device == deviceId);
            if (selectedDevice != null)
            {
                AddAuthMethods(selectedDevice);
            }
        }
    }
}
