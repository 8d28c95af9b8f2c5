/*
 * Passes VirtualDriveEventArgs on to subscribers. One variant drops a message identical to the
 * previous one sent within 30 seconds.
 */
using System;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;

public delegate void OnVirtualDriveEvent(object sender, VirtualDriveEventArgs e);

public class VirtualDriveEventDispatcher
{
    public event OnVirtualDriveEvent? VirtualDriveEventDispatched;

    /// <summary>
    /// Shared by both invoke methods, so a message sent through Invoke also counts as the last
    /// message for InvokeWithoutMessageRepetition.
    /// </summary>
    private string _lastMessage = string.Empty;

    /// <summary>
    /// Uses UTC for the 30-second check. It starts at DateTime.MinValue, so the first message
    /// always passes the time test.
    /// </summary>
    private DateTime _lastMessageTimeUtc;
    
     public void InvokeWithoutMessageRepetition(object sender, VirtualDriveEventArgs e)
    {
        //Don't repeat the same message within 30 seconds
        if(_lastMessage != e.Message || DateTime.UtcNow.Subtract(_lastMessageTimeUtc) > TimeSpan.FromSeconds(30))
        {
            VirtualDriveEventDispatched?.Invoke(sender, e);
            _lastMessage = e.Message;    
            _lastMessageTimeUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Always dispatches, even when the message repeats.
    /// </summary>
    public void Invoke(object sender, VirtualDriveEventArgs e)
    {
        VirtualDriveEventDispatched?.Invoke(sender, e);    
        _lastMessage = e.Message;    
        _lastMessageTimeUtc = DateTime.UtcNow;
    }
}
