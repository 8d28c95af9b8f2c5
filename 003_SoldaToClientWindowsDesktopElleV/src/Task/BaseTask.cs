using System;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Task {
    /// <summary>
    /// Base of every task. A task reports Completed unless its Run sets another status.
    /// </summary>
    public abstract class BaseTask<T> : ITask<T> {
        protected TaskStatus _status = TaskStatus.Completed;
        protected Exception _exception;
        protected string _name;

        public string Name {
            get {
                return _name;
            }
        }

        public TaskStatus Status {
            get {
                return _status;
            }
        }

        public abstract T Run();
    }
}
