using System;
using System.DirectoryServices;
using System.Diagnostics;
using Microsoft.Win32;

namespace ConfigureIIS
{
    class IISManager
    {
        private static readonly string appPoolName = "OTS";

        /// <summary>
        /// -1 means not read yet; the version is read on first access and cached for the rest of
        /// the process.
        /// </summary>
        private static int _iisVer = -1;

        /// <summary>
        /// Gets the major version of IIS Server.
        /// <remarks>
        /// If the version is lower than 6, then it's not really make sense to create application pool.
        /// </remarks>
        /// </summary>
        public static int IISVersion
        {
            get
            {
                if (_iisVer < 0)
                {
                    // The major file version of inetinfo.exe under %WINDIR%\system32\inetsrv is
                    // taken as the IIS version; if that file is absent, GetVersionInfo throws.
                    FileVersionInfo fileVer = FileVersionInfo.GetVersionInfo(Environment.ExpandEnvironmentVariables("%WINDIR%") + @"\system32\inetsrv\inetinfo.exe");
                    _iisVer = fileVer.FileMajorPart;
                }
                return _iisVer;
            }
        }

        /// <summary>
        /// Verifies if server has the IIS installed.
        /// </summary>
        /// <param name="serverName">Server name; for local use System.Environment.MachineName.</param>
        private bool IsNTIIS(string serverName)
        {
            bool rValue;
            // serverName = machine name
            DirectoryEntry deCheck = new DirectoryEntry("IIS://" + serverName + "/Schema/AppIsolated");

            // A "BOOLEAN" syntax, compared case-insensitively, makes this return true, which
            // selects the IIS 4.0 branches in CreateVDir. If the property has no value, ToString
            // throws.
            if (deCheck.Properties["Syntax"].Value.ToString().ToUpper() == "BOOLEAN") // for IIS 4.0
            {
                rValue = true;
            }
            else // for IIS 6.0
            {
                rValue = false;
            }

            deCheck.Dispose();

            return rValue;
        }

        /// <summary>
        /// Creates new AppPool if IIS version is 6.0+.
        /// <see cref="IISVersion"/>
        /// </summary>
        public void CreateAppPool(string metabasePath)
        {
            // Runs only on IIS 6+ and when the path ends with "/W3SVC/AppPools" (case-sensitive);
            // otherwise it silently does nothing.
            if (IISVersion >= 6 && metabasePath.EndsWith("/W3SVC/AppPools"))
            {
                DirectoryEntry apppool;
                DirectoryEntry deAppPool = new DirectoryEntry(metabasePath);

                // if already exists, don't need to create      

                try
                {
                    // Find throws when no child matches, and the catch takes any exception, so
                    // every Find failure leads to Add.
                    apppool = deAppPool.Children.Find(appPoolName, "IIsApplicationPool");
                }
                catch // no match found
                {
                    apppool = deAppPool.Children.Add(appPoolName, "IIsApplicationPool");
                }

                if (Environment.OSVersion.Version.Major >= 6)
                {
                    // vista 
                    apppool.Properties["managedPipelineMode"][0] = "0";// webIntegratedMode of .Net 4 for pipeline;
                }
                // Commits both a found pool and a newly added one, so an existing pool also gets
                // managedPipelineMode rewritten on OS major version 6+.
                apppool.CommitChanges();
            }
        }
        /// <summary>
        /// Assigns existing Virtual Dir to the AppPool.
        /// </summary>
        /// <param name="metabasePath">Path to virtual dir.</param>
        public void AssignVDirToAppPool(string metabasePath)
        {
            if (IISVersion >= 6)
            {
                DirectoryEntry oDE = new DirectoryEntry(metabasePath);
                string schemaClassName = oDE.SchemaClassName;
                // Only entries whose schema class ends with "VirtualDir" are bound; any other
                // entry is left unchanged without error.
                if (schemaClassName.EndsWith("VirtualDir"))
                {
                    object[] oAppPoolParams = { 0, appPoolName, true };
                    // Binds the directory's application to appPoolName, the same pool
                    // CreateAppPool ensures; AppIsolated is set afterwards and both are committed
                    // together.
                    oDE.Invoke("AppCreate3", oAppPoolParams);
                    oDE.Properties["AppIsolated"][0] = "2";
                    oDE.CommitChanges();
                }
            }
        }
        /// <summary>
        /// Returns the numeric Name of the first IIsWebServer whose ServerComment matches
        /// case-insensitively, or 1 when none matches. Throws if a Name is not an integer or a
        /// ServerComment is missing.
        /// </summary>
        public int GetSiteNumBySiteName(String serverName, String siteName)
        {
            DirectoryEntry de = new DirectoryEntry("IIS://" + serverName + "/w3svc");
            foreach (DirectoryEntry child in de.Children)
            {
                if (child.SchemaClassName.ToUpper() == "IIsWebServer".ToUpper())
                {
                    if (child.Properties["ServerComment"].Value.ToString().ToUpper() == siteName.ToUpper())
                    {
                        return int.Parse(child.Name);
                    }
                }
            }
            return 1;
        }
        /// <summary>
        /// Stores every site's ServerComment as a ';'-terminated list, e.g. "Default Web
        /// Site;Intranet;", or "" when there are no sites. A site without a comment adds just ";".
        /// </summary>
        public void SaveSitesToRegistry(String serverName)
        {
            DirectoryEntry de = new DirectoryEntry("IIS://" + serverName + "/w3svc");
            String siteNames = "";
            foreach (DirectoryEntry child in de.Children)
            {
                if (child.SchemaClassName.ToUpper() == "IIsWebServer".ToUpper())
                {
                    siteNames += child.Properties["ServerComment"].Value + ";";
                }
            }

            // save to registry
            {
                string registryKeyName = @"Software\D76D5174-2C00-4da3-8613-24C8BC79D8c4";
                // CreateSubKey opens the key or creates it when missing, so repeated runs
                // overwrite IIS_Sites_List.
                using (RegistryKey hkcu = Registry.CurrentUser.CreateSubKey(registryKeyName))
                {
                    hkcu.SetValue("IIS_Sites_List", siteNames);
                }
            }
        }

        /// <summary>
        /// Create an IIS virtual directory for an existing web site.
        /// </summary>
        /// <param name="VDirName">Virtual directory name.</param>
        /// <param name="Path">Virtual or physical directory path for which to create the virtual directory.</param>
        /// <param name="RootDir">Creates as root directory</param>
        /// <param name="chkRead">Read access</param>
        /// <param name="chkWrite">Write access</param>
        /// <param name="chkExecute">Execute (includes script) access</param>
        /// <param name="chkScript">Script only access</param>
        /// <param name="chkAuth">Authentication (secure communication channel - RSA certificate)</param>
        /// <param name="webSiteNum">Web site number</param>
        /// <param name="serverName">IIS Server.</param>
        public string CreateVDir(string VDirName, string Path, bool RootDir, bool chkRead, bool chkWrite, bool chkExecute,
                                    bool chkScript, bool chkAuth, int webSiteNum, string serverName)
        {
            DirectoryEntry websites = null;
            DirectoryEntry newVDir;
            // Also fails early when the server's IIS schema cannot be reached.
            bool IsNT = IsNTIIS(serverName);

            DirectoryEntry sites = new DirectoryEntry("IIS://" + serverName + "/w3svc");
            foreach (DirectoryEntry child in sites.Children)
            {
                if (child.SchemaClassName.ToUpper() == "IIsWebServer".ToUpper())
                {
                    if (child.Name == webSiteNum.ToString())
                    {
                        websites = child;
                        break;
                    }
                }
            }

            // in Server 2008/Vista there's also Root dir to be created
            try
            {
                // When no site matched, websites is null and this throws; the exception is only
                // logged so the null check below can report it. Otherwise websites becomes the
                // site's ROOT child when present.
                foreach (DirectoryEntry child in websites.Children)
                {
                    if (child.Name.ToUpper() == "ROOT")
                    {
                        websites = child;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }

            if (websites == null)
            {
                throw new Exception("No web sites");
            }

            // Any existing child with the same name (case-insensitive) is deleted first; a failed
            // delete is only logged, and the Add below still runs.
            if (RootDir == false)
            {
                foreach (DirectoryEntry vroot in websites.Children)
                {
                    if (vroot.Name.ToUpper() == VDirName.ToUpper())
                    {
                        try
                        {
                            Logger.Log("Trying to delete existing");
                            websites.Invoke("Delete", new String[] { vroot.SchemaClassName, VDirName });
                            websites.CommitChanges();
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(ex.ToString());
                        }
                    }
                }
            }

            if (RootDir == false)
            {
                newVDir = websites.Children.Add(VDirName, "IIsWebVirtualDir");
            }
            else
            {
                // With RootDir, the properties below are written onto the ROOT directory or the
                // site itself.
                newVDir = websites;
            }

            // setting the new Virtual Directory properties
            newVDir.Properties["AccessRead"][0] = chkRead;
            newVDir.Properties["AccessExecute"][0] = chkExecute;
            newVDir.Properties["AccessWrite"][0] = chkWrite;
            newVDir.Properties["AccessScript"][0] = chkScript;
            // Anonymous access is always enabled and directory browsing always disabled,
            // regardless of the flags passed in.
            newVDir.Properties["AuthAnonymous"][0] = true;
            newVDir.Properties["AuthNTLM"][0] = chkAuth;
            newVDir.Properties["EnableDefaultDoc"][0] = true;
            newVDir.Properties["EnableDirBrowsing"][0] = false;
            newVDir.Properties["DefaultDoc"][0] = true;
            newVDir.Properties["Path"][0] = Path;
            // The later assignment wins, so DefaultDoc is committed as "default.aspx".
            newVDir.Properties["DefaultDoc"][0] = "default.aspx";

            if (IsNT == false) // this section valid for IIS 6.0 version
            {
                newVDir.Properties["AspEnableParentPaths"][0] = true;
            }

            // Properties are committed before AppCreate runs, and AppCreate's result is committed
            // by a second CommitChanges.
            newVDir.CommitChanges();

            // The AppCreate argument is a bool on the IIS 4.0 branch and an int otherwise.
            if (IsNT)
            {
                newVDir.Invoke("AppCreate", new Object[] { false });
            }
            else
            {
                newVDir.Invoke("AppCreate", new Object[] { 1 });
            }
            newVDir.CommitChanges();

            return newVDir.Path;
        }

        /// <summary>
        /// UpdateVDirPath function updates a path of a virtual directory as specified by Keys/VRoot.
        /// </summary>
        /// <param name="serverName">Name of the Web server or * for local server.</param>
        /// <param name="webSiteNum">Number of Web site that is hosting the application.</param>
        /// <param name="VDirName">Alias of Virtual directory.</param>
        /// <param name="Path">New path of virtual directory.</param>
        public string UpdateVDirPath(string serverName, int webSiteNum, string VDirName, string Path)
        {
            bool IsNT = IsNTIIS(serverName);
            DirectoryEntry hkmVDir = new DirectoryEntry(
                                    "IIS://" + serverName + "/W3SVC/" + webSiteNum + "/Root");
            foreach (DirectoryEntry subEntry in hkmVDir.Children)
            {//for each DirectoryEntry in the children of hkmVDir.

                // Only the site's Root is searched, and matching is case-sensitive. The results
                // are "Ok", the exception message, or "Not found."; nothing is thrown from here.
                if (subEntry.Name == VDirName)
                {
                    try
                    {
                        subEntry.Properties["Path"][0] = Path;
                        subEntry.CommitChanges();
                        return "Ok";
                    }
                    #region catches
                    catch (Exception err)
                    {
                        return err.Message;
                    }
                    #endregion
                }

            }//end of children entries' loop
            return ("Not found.");

        }// end of UpdateVDir function


        /// <summary>
        /// DeleteVDir function deletes a virtual directory as specified by Keys/VRoot.
        /// </summary>
        /// <param name="VDirName">Name of Virtual directory to delete.</param>
        /// <param name="webSiteNum">Number of the Web site that is hosting the application.</param>
        /// <param name="serverName">Name of the Web server or * for local host</param>
        /// <returns>Success or Error message.</returns>
        public string DeleteVDir(string VDirName, int webSiteNum, string serverName)
        {
            string res = string.Empty;

            bool IsNT = IsNTIIS(serverName);
            DirectoryEntry hkmVDir = new DirectoryEntry(
                                            "IIS://" + serverName + "/W3SVC/" + webSiteNum + "/Root");
            //enumerates all child objects.
            foreach (DirectoryEntry childEntry in hkmVDir.Children)
            {
                // Matching is case-sensitive here, unlike in CreateVDir.
                if (childEntry.Name == VDirName)
                {
                    try
                    {
                        hkmVDir.Invoke("Delete", new String[] { childEntry.SchemaClassName, VDirName });
                        hkmVDir.CommitChanges();
                    }
                    catch (Exception err)
                    {
                        res += err.Message;
                    }

                }
            }
            // The success text is always appended, even when no child matched or a delete failed,
            // e.g. "Access is denied.VRoot MyApp deleted!".
            res += "VRoot " + VDirName + " deleted!";
            return res;
        }
    }
}
