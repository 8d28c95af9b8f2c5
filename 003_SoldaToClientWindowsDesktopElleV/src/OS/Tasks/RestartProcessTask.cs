using System;
using System.Diagnostics;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.OS.Tasks
{
    /// <summary>
    /// Kills every process with exactly this name, then starts "&lt;name&gt;.exe" if none is left.
    /// </summary>
    public class RestartProcessTask : BaseTask<bool>
    {
        private string _processName; 
        public RestartProcessTask(string processName)
        {
            _processName = processName;
        }
        public override bool Run()
        {
            // Status starts as Completed and is changed only when an exception is caught, in which
            // case the method returns false.
            _status = Task.TaskStatus.Completed; 
            try
            {
                var processNameThree = Process.GetProcessesByName(_processName);

                if (processNameThree.Length != 0)
                {
                    foreach (var item in processNameThree)   
                    {
                        item.Kill();    
                        item.WaitForExit();
                    }
                }
                    
                Process[] processName = Process.GetProcessesByName(_processName);
                // Each killed process has been waited for above, so only a process started since then
                // may be listed here. Then nothing is started, yet the method still returns true.
                if (processName.Length == 0)
                {
                    Process.Start(_processName + ".exe");
                }
                return true; 
            }
            catch (Exception exc)
            {
                _exception = exc;
                _status = Task.TaskStatus.Error;    
            }
            return false; 
        }
    }
}
