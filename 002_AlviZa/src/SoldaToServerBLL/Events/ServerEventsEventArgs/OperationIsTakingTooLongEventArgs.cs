namespace AlviZa.SoldaToServerBLL.Events.ServerEventsEventArgs
{
    /// <summary>A slow operation on a folder, with the question to put to the user.</summary>
    public class OperationIsTakingTooLongEventArgs
    {
        public string DirectoryPath { get; }
        public string Message { get; }

        public OperationIsTakingTooLongEventArgs(string directoryPath, string message)
        {
            DirectoryPath = directoryPath;
            Message = message;
        }
    }
}
