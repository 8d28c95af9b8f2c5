using System;
using Microsoft.Deployment.WindowsInstaller;
using SoldaTo.Client.Windows.Desktop.BLL.Common;
using System.IO;

namespace SoldaTo.Client.Windows.Desktop.BLL.Services.UpdateClient.Models
{
    public class MsiInstaller
    {
        #region Fields

        private string _filePath = string.Empty;

        private Version _version = new Version("0.0.0.0");

        #endregion

        #region Properties

        public string FilePath
        {
            get { return _filePath; }
        }

        public Version Version
        {
            get { return _version; }
        }


        #endregion

        #region Constructors

        private MsiInstaller()
        {
        }

        private MsiInstaller(string filePath)
        {
            _filePath = filePath;

            _version = new Version(GetMsiVersion(filePath, "ProductVersion"));
        }

        #endregion

        #region Methods

        private string GetMsiVersion(string msi, string name)
        {
            var version = "0.0.0.0";

            using (var database = new Database(msi))
            using (var parameters = new Record(name))
            {
                version = database.ExecuteScalar("SELECT `Value` FROM `Property` WHERE `Property` = ?", parameters) as string;
                if (string.IsNullOrEmpty(version))
                {
                    version = "0.0.0.0";
                }
            }

            return version;
        }

        /// <summary>
        /// Replaces the version read from the package. Nothing re-reads the file afterwards.
        /// </summary>
        public void UpdateVersion(Version version)
        {
            _version = version;
        }

        public static MsiInstaller Create(string filePath)
        {
            var messageInstaller = new MsiInstaller();

            // The lambda assigns to the captured local, so the returned object is the file-backed
            // one only when the callback ran. Otherwise the default from the line above is
            // returned.
            FileInfoExtensions.IfMsiFileExists(new FileInfo(filePath), (msiInstallerPath) => 
            {
                messageInstaller = new MsiInstaller(msiInstallerPath);
            });

            return messageInstaller;
        }

        #endregion
    }
}
