namespace SoldaTo.Client.Windows.Desktop.ElleVio.OS.Registry.Applications {
    /// <summary>
    /// FEATURE_BROWSER_EMULATION values; Default means no value is stored.
    /// </summary>
    public enum BrowserEmulationVersion {
        Default = 0,
        Version11000 = 11000
    }
}
