namespace AlviZa.SoldaToServerBLL.Events.Models
{
    /// <summary>The user's answer to the slow-operation prompt.</summary>
    public class OperationIsTakingTooLongResult
    {
        public bool CancelOperation { get; set; }
    }
}
