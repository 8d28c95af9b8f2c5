namespace SoldaTo.Client.Windows.Desktop.Windows.MessageBoxBLL
{
    /// <summary>
    /// A message window that its owner can close while it is shown (OperationIsTakingTooLongHandler).
    /// </summary>
    public interface IMwdMessageBox
    {
        void CloseDialog();
    }
}
