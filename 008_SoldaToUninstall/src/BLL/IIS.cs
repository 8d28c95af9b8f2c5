/*
 * Removes the product's web sites and their application pools from the local IIS configuration
 * through one shared ServerManager instance. RemoveSites calls RemoveSite for four fixed names.
 * Each call looks up a site and an application pool of that same name, removes whichever exist and
 * commits, so one failing name is logged and the rest still run. The class also holds helpers that
 * build sites, switch authentication modes and form settings and log paths on the system drive,
 * all working through the same ServerManager.
 */
namespace SoldaTo.Uninstall.BLL
{
    using System;
    using System.Linq;

    public class IIS
    {
        /// <summary>
        /// One ServerManager serves every method; edits made through it stay pending until
        /// CommitChanges writes them to the IIS configuration.
        /// </summary>
        readonly Microsoft.Web.Administration.ServerManager iisManager = new Microsoft.Web.Administration.ServerManager();
        /// <summary>
        /// Root of the system drive, such as "C:\", set once in the constructor; the path
        /// properties append their folders directly to it and rely on its trailing backslash.
        /// </summary>
        string winDrive;

        /// <summary>
        /// Each site name doubles as the name of its application pool: AddNewSite creates the pool
        /// under the site name, and RemoveSite removes both by it.
        /// </summary>
        string SiteNameDalraDexAdminDashboard = "DalraDex.AdminDashboard";
        string SiteNameDalraDexWcfService = "DalraDex.WcfService";
        string SiteNameDalraDexWcfService2 = "DalraDex.WcfService2";
        string SiteNameDalraDexWebClient = "DalraDex.WebClient";

        public IIS()
        {
            winDrive = GetSystemDrive();
        }

        /// <summary>
        /// RemoveSite catches its own exceptions, so each of the four names is attempted even if an
        /// earlier one fails.
        /// </summary>
        public void RemoveSites()
        {
            RemoveSite(SiteNameDalraDexAdminDashboard);
            RemoveSite(SiteNameDalraDexWcfService);
            RemoveSite(SiteNameDalraDexWcfService2);
            RemoveSite(SiteNameDalraDexWebClient);
        }

        bool SiteExists(string name)
        {
            // SingleOrDefault throws if more than one site has the same name; a missing site gives
            // null and so false.
            var site = iisManager.Sites.SingleOrDefault(s => s.Name == name);
            return (site != null);
        }

        string GetSystemDrive()
        {
            var winFolder = Environment.SystemDirectory;
            // GetPathRoot of the system directory keeps the trailing backslash, e.g.
            // C:\Windows\system32 gives C:\, which the path formats below need.
            var tmpBootDrive = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
            return tmpBootDrive;
        }

        string DalraDexXmlInputXmlPath
        {
            get
            {
                // The format adds no separator after {0}, so with winDrive "C:\" the result starts
                // directly at the drive root followed by the fixed folders.
                return string.Format(@"{0}Dalradex\DalraDex.Data\Settings\wanpathxmlinput.xml", winDrive);
            }
        }

        string AdminDashboardLogsFolder
        {
            get
            {
                // Same pattern as the settings path; the four log folder properties differ only in
                // their last folder name.
                return string.Format(@"{0}Dalradex\DalraDex.Data\Logs\AdminDashboard", winDrive);
            }
        }

        string WcfServiceLogsFolder
        {
            get
            {
                return string.Format(@"{0}Dalradex\DalraDex.Data\Logs\WcfService", winDrive);
            }
        }

        string WebClientLogsFolder
        {
            get
            {
                return string.Format(@"{0}Dalradex\DalraDex.Data\Logs\WebClient", winDrive);
            }
        }

        string WebDAVLogsFolder
        {
            get
            {
                return string.Format(@"{0}Dalradex\DalraDex.Data\Logs\WebDAV", winDrive);
            }
        }

        void EnableWindowsAuthentication(string name)
        {
            // Turns off anonymous authentication and turns on Windows authentication for the
            // location named by the site, then writes both edits in one CommitChanges call.
            var iisConfig = iisManager.GetApplicationHostConfiguration();
            var anonymousAuthSection = iisConfig.GetSection("system.webServer/security/authentication/anonymousAuthentication", name);
            anonymousAuthSection["enabled"] = false;

            var authSection = iisConfig.GetSection("system.webServer/security/authentication/windowsAuthentication", name);
            authSection["enabled"] = true;
            iisManager.CommitChanges();
        }

        private void EnableBasicAuthentication(string name)
        {
            // Same sequence as EnableWindowsAuthentication but enables basic authentication; both
            // edits are written by one commit.
            var iisConfig = iisManager.GetApplicationHostConfiguration();
            var anonymousAuthSection = iisConfig.GetSection("system.webServer/security/authentication/anonymousAuthentication", name);
            anonymousAuthSection["enabled"] = false;

            var authSection = iisConfig.GetSection("system.webServer/security/authentication/basicAuthentication", name);
            authSection["enabled"] = true;
            iisManager.CommitChanges();
        }


        string UserAppPoolDalraDexWcfService
        {
            get
            {
                // The format has no placeholders, so the empty argument array leaves the string
                // unchanged; the result is the virtual account IIS gives the application pool of
                // that name.
                return string.Format(@"IIS AppPool\DalraDex.WcfService", new object[] { });
            }
        }
        string UserAppPoolDalraDexWebClient
        {
            get
            {
                return string.Format(@"IIS AppPool\DalraDex.WebClient", new object[] { });
            }
        }
        string UserAppPoolDalraDexAdminDashboard
        {
            get
            {
                return string.Format(@"IIS AppPool\DalraDex.AdminDashboard", new object[] { });
            }
        }

        private Microsoft.Web.Administration.Site AddNewSite(string name, int port, string physicalPath)
        {
            //create an apppool with this name in case it does not already exist - if it does, just use it
            Microsoft.Web.Administration.ApplicationPool apppool = iisManager.ApplicationPools.SingleOrDefault(p => p.Name == name);
            if (apppool == null)
            {
                apppool = iisManager.ApplicationPools.Add(name);
                // Only a newly created pool is set to the v4.0 runtime; an existing pool keeps its
                // current settings.
                apppool.ManagedRuntimeVersion = "v4.0";
            }

            //actually create the site and it's an application- plus set to v4.0 framework and related technologies
            string bindingInfo = string.Format("*:{0}:", port);
            var site = iisManager.Sites.Add(name, "http", bindingInfo, physicalPath);
            site.ApplicationDefaults.ApplicationPoolName = apppool.Name;
            // ApplicationDefaults only covers applications added later; this loop assigns the pool
            // to the applications already in the site.
            foreach (var app in site.Applications)
            {
                app.ApplicationPoolName = apppool.Name;
            }
            // Nothing above is persisted until this commit; a duplicate pool name makes
            // SingleOrDefault throw before anything is committed.
            iisManager.CommitChanges();

            return site;
        }

        private void RemoveSite(string name)
        {
            try
            {
                Log.Msg(string.Format("RemoveSite, name: {0}", name));

                //delete it with this name, if the site exists
                var site = iisManager.Sites.SingleOrDefault(s => s.Name == name);
                if (site != null)
                {
                    // Site and pool are removed independently, so a pool whose site is already
                    // gone is still cleaned up; both removals go out in one commit.
                    iisManager.Sites.Remove(site);
                }

                var apppool = iisManager.ApplicationPools.SingleOrDefault(p => p.Name == name);
                if (apppool != null)
                {
                    iisManager.ApplicationPools.Remove(apppool);
                }
                iisManager.CommitChanges();
            }
            catch (Exception ex)
            {
                // Any failure, including duplicate names in SingleOrDefault or a failed commit, is
                // logged and swallowed so RemoveSites goes on to the next name.
                Log.Msg(string.Format(@"Unable to remove site: {0}", name));
                Log.Exc(ex);
            }
        }
    }
}
