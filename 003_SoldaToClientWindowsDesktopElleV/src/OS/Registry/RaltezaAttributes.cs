using System;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.OS.Registry {
    /// <summary>
    /// File attribute bits the client adds above the Windows ones to mark a file's origin; they
    /// are cleared before attributes go back to the server.
    /// </summary>
    [Flags]
    public enum RaltezaAttributes {
        PublicSharingDisabled = 0x10000,
        IsSMB = 0x20000,
        IsOneDrive = 0x40000,
        IsSharePoint = 0x80000,
        IsAzureFileShare = 0x100000,
        IsAzureBlob = 0x200000,
        IsAzureDataLake = 0x400000
    }
}
