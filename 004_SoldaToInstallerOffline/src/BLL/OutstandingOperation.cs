namespace SoldaTo.Installer.Offline.BLL
{
    /// <summary>
    /// The long operation in progress (a download), which closing the form asks to cancel. The
    /// operation polls CancelRequest and confirms once it has cancelled.
    /// </summary>
    public static class OutstandingOperation
    {
        private static bool _running;

        public static bool CancelRequest { get; private set; }

        public static void Start()
        {
            _running = true;
            CancelRequest = false;
        }

        public static void Stop()
        {
            _running = false;
            CancelRequest = false;
        }

        public static void CancelOutstandingOperation()
        {
            if (_running) CancelRequest = true;
        }

        public static void CancelRequestConfirmation()
        {
            CancelRequest = false;
        }
    }
}
