/*
 * Wraps a ServiceController for one of three known Windows services, chosen by enum in the
 * constructor. Check confirms the service is installed before Start or Stop touch it. Start
 * retries up to three times with a two-minute wait each, and Stop waits up to one minute for the
 * stopped state. Each method opens a fresh ServiceController, so the status it reads is current at
 * that call.
 */
namespace SoldaTo.Uninstall.BLL
{
    using System;
    using System.Diagnostics;
    using System.ServiceProcess;

    public class WindowsService
    {
        public enum MwdService
        {
            MwdService,
            SoldaToService,
            MwdPortBridgeService,
        }

        /// <summary>
        /// Name given to ServiceController; it stays null if the constructor receives a value
        /// outside the three enum members.
        /// </summary>
        private string ServiceName;

        public WindowsService(MwdService s)
        {
            switch (s)
            {
                case MwdService.MwdService:
                    ServiceName = "MwdService";
                    break;
                case MwdService.SoldaToService:
                    ServiceName = "SoldaTo Service";
                    break;
                case MwdService.MwdPortBridgeService:
                    ServiceName = "SoldaTo Port Bridge Service";
                    break;
            }
        }

        public bool Check()
        {
            ServiceController service = new ServiceController(ServiceName);
            bool exists = false;
            try
            {
                // Reading ServiceName throws for a service that is not installed, which the catch
                // turns into false; the comparison ignores case.
                exists = String.Compare(service.ServiceName, ServiceName, true) == 0;
            }
            catch
            {
                exists = false;
            }
            if (!exists)
            {
                Trace.TraceWarning("WindowsService, Check, Service not found: {0}", ServiceName);
            }
            Trace.TraceInformation("WindowsService, Check, name: {0}, available: {1}", ServiceName, exists);
            return exists;
        }

        public bool Start()
        {
            bool success = false;
            if (Check())
            {
                ServiceController service = new ServiceController(ServiceName);
                // Only a Stopped service is started; any other state, including Running, returns
                // false with no attempt made.
                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    // start the service and wait until it is started
                    // service will wait for max 2 min

                    Exception lastError = null;
                    var attempt = 0;
                    // Up to three attempts; a failed Start or a WaitForStatus timeout is caught
                    // and retried, so the worst case waits about six minutes.
                    while (!success && attempt < 3)
                    {
                        attempt++;
                        try
                        {
                            service.Start();

                            TimeSpan timeout = new TimeSpan(0, 2, 0);
                            service.WaitForStatus(ServiceControllerStatus.Running, timeout);

                            success = true;
                        }
                        catch (Exception ex)
                        {
                            lastError = ex;
                        }
                    }
                    // Only the last error is logged, once as a single trace line and again through
                    // Log.Exc with its inner exceptions.
                    if (!success && lastError != null)
                    {
                        var traceMessage = string.Format("WindowsService, Start, Error on start service {0}, message: {1}, Source: {2}, StackTrace: {3}", ServiceName, lastError.Message, lastError.Source, lastError.StackTrace);

                        Trace.TraceError(traceMessage);
                        Log.Exc(lastError);
                    }
                }
            }
            if (success)
            {
                Trace.TraceInformation("WindowsService, Start, Service started: {0}", ServiceName);
            }
            return success;
        }

        public void Stop()
        {
            if (Check())
            {
                ServiceController service = new ServiceController(ServiceName);
                // Only a Running service is stopped, and a state such as starting or paused is
                // left as is; WaitForStatus throws after one minute and Stop does not catch it.
                if (service.Status == ServiceControllerStatus.Running)
                {
                    service.Stop();
                    TimeSpan timeout = new TimeSpan(0, 1, 0);
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    Trace.TraceInformation("WindowsService, Stop, Service stopped: {0}", ServiceName);
                }
            }
        }
    }
}
