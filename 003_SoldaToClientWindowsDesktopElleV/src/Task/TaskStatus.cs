namespace SoldaTo.Client.Windows.Desktop.ElleVio.Task {
    /// <summary>
    /// Outcome of a task's last Run.
    /// </summary>
    public enum TaskStatus {
        Completed,
        Error,
        Aborted
    }
}
