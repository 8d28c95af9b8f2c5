namespace SoldaTo.Client.Windows.Desktop.ElleVio.Task {
    /// <summary>
    /// One step of a job: Run does the work, Status tells how it ended.
    /// </summary>
    public interface ITask<T> {
        string Name { get; }
        TaskStatus Status { get; }
        T Run();
    }
}
