/*
 * Carries one user-facing message together with its severity and where it should be shown. It
 * cannot be changed after creation.
 */
using System;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;

    public class VirtualDriveEventArgs : EventArgs
    {
        public string Message { get; }
        public VirtualDriveEventType Type { get; }
        public VirtualDriveEventMessageWindowKind MessageWindowKind { get; }

        private VirtualDriveEventArgs(string message, VirtualDriveEventType type = VirtualDriveEventType.Information, VirtualDriveEventMessageWindowKind messageWindow = VirtualDriveEventMessageWindowKind.TaskBar)
        {
            Message = message;
            Type = type;
            MessageWindowKind = messageWindow;
        }

        /// <summary>
        /// The only way to build instances. Omitted arguments default to Information severity shown
        /// on the taskbar.
        /// </summary>
        public static VirtualDriveEventArgs Create(string message, VirtualDriveEventType type = VirtualDriveEventType.Information, VirtualDriveEventMessageWindowKind messageWindow = VirtualDriveEventMessageWindowKind.TaskBar)
        {
            return new VirtualDriveEventArgs(message, type, messageWindow);
        }
    }

/// <summary>
/// Severity attached to a dispatched message.
/// </summary>
public enum VirtualDriveEventType
{
    Information,
    Warning,
    Error,
    StandardError,
    Success
}

/// <summary>
/// Where a message should be presented. TaskBar is the default used by Create.
/// </summary>
public enum VirtualDriveEventMessageWindowKind
{
    TaskBar,
    None,
    MessageBox,
    WPFWindow,
    Popup
}
