using AlviZa.SoldaToServerBLL.DTO;

namespace AlviZa.MwdServerBLL
{
    /// <summary>
    /// A share the server offers for mapping: one drive letter with either a single share path
    /// ("//name//" once filtered at login) or several stacked shares named by AllowedPaths.
    /// </summary>
    public class MwdShare
    {
        public string DriveLetter { get; set; }
        public string SharePath { get; set; }
        public string RootDrive { get; set; }
        public bool DownloadEnabled { get; set; }
        public bool MapperClientEnabled { get; set; }
        public bool WebClientEnabled { get; set; }
        public string ProviderType { get; set; }
        public bool IsStorageApi { get; set; }
        public string[] AllowedPaths { get; set; }
        public StackedShare[] StackedShares { get; set; }

        public MwdShare()
        {
        }

        /// <summary>
        /// A stacked share seen as a share of its own: its name becomes the share path.
        /// </summary>
        public MwdShare(StackedShare stackedShare)
        {
            SharePath = stackedShare.ShareName;
            DownloadEnabled = stackedShare.DownloadEnabled;
            MapperClientEnabled = stackedShare.MapperClientEnabled;
            ProviderType = stackedShare.ProviderType;
            IsStorageApi = stackedShare.IsStorageApi;
        }

        /// <summary>
        /// The share path without its wrapping slashes: "//Docs//" gives "Docs".
        /// </summary>
        public string GetShareName()
        {
            return SharePath?.Trim('/');
        }
    }
}
