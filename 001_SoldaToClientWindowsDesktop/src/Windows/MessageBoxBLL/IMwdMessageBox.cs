namespace SoldaTo.Client.Windows.Desktop.Windows.MessageBoxBLL
{
    /// <summary>
    /// A message window that its owner can close while it is shown (OperationIsTakingTooLongHandler).
    /// </summary>
    public interface IMwdMessageBox
    {
        void CloseDialog();
    }

    /// <summary>
    /// The shell's stock icons the message windows show (values of the Windows SHSTOCKICONID).
    /// </summary>
    public enum SHSTOCKICONID
    {
        SIID_INFO = 79,
        SIID_ERROR = 80,
        SIID_INTERNET = 104
    }
}
