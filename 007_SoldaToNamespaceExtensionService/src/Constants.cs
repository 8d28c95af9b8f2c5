namespace SoldaTo.NamespaceExtension.Services
{
    public static class Constants
    {
        public const string ShortProductName = "SoldaTo";
        public const string ProductName = "SoldaTo [restricted]";
        public const string CompanyName = "Dalradex";
        public const string CurrentLogFileName = "SoldaTo.NamespaceExtension.log";
        // Required for COM server registration.
        // The reigstered namespace is a sibling to the location at which the PIDL is hosted.
        // The root guid equates to "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}\\::{DeterministicGuid}\\". This is a sibling to C:\root_dir.
        // The namespace can then be browsed at shell:::<root_guid>\subdir1\subdir2
        // e.g. 'shell:::{20D04FE0-3AEA-1069-A2D8-08002B30309D}\\::{9EEABDA1-F165-4097-AD59-70D7060D2581}\aaa'
        public const string ExtensionComLibraryId = "9EEABDA1-F165-4097-AD59-70D7060D2581";
        /// <summary>
        /// Must stay in step with ExtensionComLibraryId; the browsable root is built from it.
        /// </summary>
        public const string ExtensionRoot = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}\\::{" + ExtensionComLibraryId + "}\\";

        // For PIDL seiralization.
        public const byte SerializerVersion = 3;
        public const string LicenseKeyName = "TrialStart";

        public const string LongProductName = "SoldaTo DLP Namespace Extension";
    }
}
