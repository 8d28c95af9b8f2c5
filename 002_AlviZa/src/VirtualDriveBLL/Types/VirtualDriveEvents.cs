using System;

namespace AlviZa.VirtualDriveBLL
{
    /// <summary>
    /// What the drive reports to the program that mounted it: log off, the server gone or back,
    /// an expired session, a storage provider asking the user to sign in again.
    /// </summary>
    public class VirtualDriveEvents
    {
        public event Action LogOff;
        public event Action<string> ProviderIsUnauthorized;
        public event Action ServerIsAvailable;
        public event Action ServerIsNotAvailable;
        public event Action<object> SessionIsExpired;

        public void InvokeLogOff() => LogOff?.Invoke();

        public void InvokeProviderIsUnauthorized(string authenticationUrl) => ProviderIsUnauthorized?.Invoke(authenticationUrl);

        public void InvokeServerIsAvailable() => ServerIsAvailable?.Invoke();

        public void InvokeServerIsNotAvailable() => ServerIsNotAvailable?.Invoke();

        public void InvokeSessionIsExpired(object sender) => SessionIsExpired?.Invoke(sender);
    }
}
