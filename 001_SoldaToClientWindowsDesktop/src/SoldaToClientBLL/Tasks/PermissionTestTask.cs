/*
 * Runs three startup checks in parallel and folds them into one OperationResult: whether user
 * settings can be saved, whether the trace listener initializes, and whether the CBFS driver is
 * installed. Run waits for all three checks. The combined result succeeds only if each check does,
 * carries the trace listener check's model, and keeps a single failure message.
 * TraceListenerTaskModel and PermissionTestTaskModel only hold that result.
 */
using SoldaTo.Client.Windows.Desktop.BLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using SoldaTo.Client.Windows.Desktop.Properties;
using Settings = SoldaTo.Client.Windows.Desktop.Properties.Settings; // not BLL.Settings, also imported here
using AlviZa.LogServiceBLL;
using System;
using System.Linq;
using System.Threading.Tasks;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow;
using SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.Initialize;
using SoldaTo.Client.Windows.Desktop.BLL.CallBackFileSystemBLL;

namespace SoldaTo.Client.Windows.Desktop.SoldaToClientBLL.Tasks
{
    public class TraceListenerTaskModel
    {
        public System.Diagnostics.TextWriterTraceListener textWriterTraceListener { get; set; }
        public InitializeTraceListener initializeTraceListener { get; set; }
    }
    public class PermissionTestTaskModel
    {
        public PermissionTestTaskModel()
        {
            // Run replaces this instance with the log check's result, which is null when that
            // check fails.
            traceListenerTaskModel = new TraceListenerTaskModel();
        }
        public TraceListenerTaskModel traceListenerTaskModel { get; set; }
    }
    public class PermissionTestTask
    {
        private CbfsService _cbfsService;
        public PermissionTestTask(CbfsService cbfsService)
        {
            _cbfsService = cbfsService;
        }
        public OperationResult<PermissionTestTaskModel> Run()
        {
            OperationResult<PermissionTestTaskModel> opr = new OperationResult<PermissionTestTaskModel>();
            opr.Result = new PermissionTestTaskModel();

            Task<bool> testUserConfigAccess = Task.Run(() =>
            {
                try
                {
                    var list = Environment.GetCommandLineArgs().Select(x => { return x; }).ToList();

                    foreach (var x in list)
                    {
                        // Any argument containing "upload" anywhere, even inside a path, passes
                        // this check without writing settings.
                        if (x.Contains("upload"))
                        {
                            return true;
                        }
                    }

                    var testAccess = Settings.Default.TestAccess;

                    // Writing and saving a fresh value shows that the user settings can be saved.
                    // Any exception makes the check return false.
                    testAccess = DateTime.Now.ToShortDateString();

                    Settings.Default.TestAccess = testAccess;
                    Settings.Default.Save();

                    return true;
                }
                catch
                {
                    return false;
                }
            });

            Task<OperationResult<TraceListenerTaskModel>> testLogFolderAccess = Task.Run(() =>
            {
                var sopr = new OperationResult<TraceListenerTaskModel>();

                var LogLevel = Settings.Default.LogLevel;
                var list = Environment.GetCommandLineArgs().Select(x => { return x.ToLower(); }).ToList();
                if (list.Contains("/l") || list.Contains("-l"))
                {
                    // /l or -l, in any case, forces log level 4. The level is then passed by ref
                    // to InitializeTraceListener.
                    LogLevel = 4;
                }

                InitializeTraceListener itl = new InitializeTraceListener(ref LogLevel);
                bool result = itl.Run();
                // A failed Run reports failure with no trace listener model.
                if (!result)
                {
                    sopr.Success = false;
                    sopr.Result = null;
                    return sopr;
                }

                sopr.Success = true;
                // The model returned on success has neither property set here.
                sopr.Result = new TraceListenerTaskModel();
                return sopr;
            });
            Task<OperationResult<string>> testCbfsDriverStatus = Task.Run(() =>
            {
                var sopr = new OperationResult<string>();

                // Exceptions thrown here or in the log check are not caught inside the task, so
                // Task.WaitAll rethrows them wrapped in an AggregateException. A null status would
                // throw at ToLower.
                string result = _cbfsService.UpdateDriverStatus();

                // Matches the driver text case-insensitively; a match reports failure.
                if (result.ToLower() == "driver not installed")
                {
                    sopr.Success = false;
                    sopr.Result = result;
                    return sopr;
                }

                sopr.Success = true;
                sopr.Result = result;
                return sopr;
            });

            Task.WaitAll(testUserConfigAccess, testLogFolderAccess, testCbfsDriverStatus);

            opr.Success = testUserConfigAccess.Result
                && testLogFolderAccess.Result.Success
                && testCbfsDriverStatus.Result.Success;

            opr.Result.traceListenerTaskModel = testLogFolderAccess.Result.Result;

            // Messages are assigned in order, so a later failure overwrites an earlier one. With
            // both the settings check and the driver check failing, the driver message is the one
            // kept.
            if (testUserConfigAccess.Result == false)
            {
                opr.Message = "User does not have access to User Settings";
            }
            if (testLogFolderAccess.Result.Success == false)
            {
                opr.Message = "User does not have access to Log Folders";
            }
            if (testCbfsDriverStatus.Result.Success == false)
            {
                opr.Message = "CBFS driver is not installed";
            }
            else
            {
                // The driver status is logged only when its check passed.
                Log.LogInformation("CBFS Driver Status: {0}", testCbfsDriverStatus.Result.Result);
            }

            return opr;
        }
    }
}
