/*
 * Manages Windows Task Scheduler tasks through the TaskScheduler managed library. An instance
 * checks for and deletes one task by name. Two static methods register a task that runs an
 * executable under the SYSTEM account, either on a daily schedule or repeating every few hours.
 * Each operation opens and disposes its own TaskService connection, so no connection is shared
 * between calls.
 */
using Microsoft.Win32.TaskScheduler;

namespace SoldaToConfiguration.BLL
{
    public class ScheduledTask
    {
        private string name;

        public ScheduledTask(string name)
        {
            this.name = name;
        }

        public bool Exist()
        {
            using (var ts = new TaskService())
            {
                // GetTask yields null when no task is registered under that name, which becomes
                // false here.
                var task = ts.GetTask(this.name);
                return task != null;
            }
        }

        public void Delete()
        {
            // Checking first means deleting a task that is not registered does nothing, instead of
            // reaching DeleteTask; Exist opens its own connection, so a deletion uses two.
            if (this.Exist())
            {
                using (var ts = new TaskService())
                {
                    ts.RootFolder.DeleteTask(this.name);
                }
            }
        }

        public static void AddDailyTrigger(string name, string description, short daysInterval, string path)
        {
            using (var ts = new TaskService())
            {
                TaskDefinition td = ts.NewTask();
                td.RegistrationInfo.Description = description;
                // DaysInterval 1 runs the task every day, 2 every other day.
                td.Triggers.Add(new DailyTrigger { DaysInterval = daysInterval });
                td.Actions.Add(new ExecAction(path, null, null));
                // CreateOrUpdate replaces any task already registered under the same name, and the
                // SYSTEM service account needs no password, hence null.
                ts.RootFolder.RegisterTaskDefinition(name, td, TaskCreation.CreateOrUpdate, "SYSTEM", null, TaskLogonType.ServiceAccount);
            }
        }

        public static void AddTimeTrigger(string name, string description, short hoursInterval, string path)
        {
            using (var ts = new TaskService())
            {
                TaskDefinition td = ts.NewTask();
                td.RegistrationInfo.Description = description;
                TimeTrigger trigger = new TimeTrigger();
                // Example: hoursInterval 6 repeats the action every 6 hours after the trigger
                // first fires; no repetition duration is set here.
                trigger.Repetition.Interval = System.TimeSpan.FromHours(hoursInterval);
                td.Triggers.Add(trigger);
                td.Actions.Add(new ExecAction(path, null, null));
                ts.RootFolder.RegisterTaskDefinition(name, td, TaskCreation.CreateOrUpdate, "SYSTEM", null, TaskLogonType.ServiceAccount);
            }
        }
    }
}
