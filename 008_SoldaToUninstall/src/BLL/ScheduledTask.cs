/*
 * Wraps one Task Scheduler task, named in the constructor, with an existence check and a delete;
 * each call opens and disposes its own TaskService.
 */
using System.Security.Principal;
using Microsoft.Win32.TaskScheduler;

namespace SoldaTo.Uninstall.BLL
{
    public class ScheduledTask
    {
        private string name;

        public ScheduledTask(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Checks if scheduled task exist
        /// </summary>
        public bool Exist()
        {
            using (TaskService ts = new TaskService())
            {
                Task task = ts.GetTask(this.name);
                return task != null;
            }
        }

        public void Delete()
        {
            // Checking first means a missing task is skipped instead of being passed to
            // DeleteTask.
            if (Exist())
            {
                using (TaskService ts = new TaskService())
                {
                    ts.RootFolder.DeleteTask(this.name, true);
                }
            }
        }

    }
}
