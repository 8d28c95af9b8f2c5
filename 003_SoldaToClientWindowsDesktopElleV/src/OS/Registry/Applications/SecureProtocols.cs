using System;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.OS.Registry.Applications {
    /// <summary>
    /// Bits of the SecureProtocols value of Internet Settings.
    /// </summary>
    [Flags]
    public enum SecureProtocols {
        Tls10 = 0x80,
        Tls11 = 0x200,
        Tls12 = 0x800
    }
}
