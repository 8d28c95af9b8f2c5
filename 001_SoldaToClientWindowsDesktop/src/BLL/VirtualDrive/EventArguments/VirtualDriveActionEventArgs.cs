/*
 * Event data that carries a title, a message and a MessageIcon, all settable after construction.
 */
using System;

namespace SoldaTo.Client.Windows.Desktop.BLL.VirtualDrive.EventArguments
{
    public class VirtualDriveActionEventArgs : System.EventArgs
    {
        #region Fields

        private string _title;
        private string _message;
        private MessageIcon _messageIcon;

        #endregion

        #region Properties

        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        public MessageIcon MessageIcon
        {
            get { return _messageIcon; }
            set { _messageIcon = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves Title and Message null and MessageIcon at the enum's default value. Set the
        /// properties before the arguments are used.
        /// </summary>
        public VirtualDriveActionEventArgs()
        {
        }

        public VirtualDriveActionEventArgs(string title, string message, MessageIcon messageIcon)
        {
            _title = title;
            _message = message;
            _messageIcon = messageIcon;
        }


        #endregion

    }

}
