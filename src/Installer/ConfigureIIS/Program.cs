/*
 * Acts as the command-line step of an installer: the first argument names a virtual directory, the
 * second is "_uninstall_" or the directory's physical path, and an optional third names the web
 * site. Main removes or creates that directory on local IIS, or saves site names to the registry,
 * returning 1 on missing arguments or a logged exception and 0 otherwise.
 */
using System;

namespace ConfigureIIS
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 1)
                return 1;

            IISManager iisManager = new IISManager();

            if (args.Length >= 2 && args[1].Trim() == "_uninstall_")
            {
                try
                {
                    // A site name that matches no site also ends at site 1, since
                    // GetSiteNumBySiteName falls back to it.
                    int webSiteNum = 1; // default
                    if (args.Length >= 3)
                    {
                        webSiteNum = iisManager.GetSiteNumBySiteName(Environment.MachineName, args[2].Trim());
                    }
                    iisManager.DeleteVDir(args[0].Trim(), webSiteNum, Environment.MachineName);
                }
                catch (Exception ex)
                {
                    Logger.Log(ex.ToString());
                    return 1;
                }
            }
            else if (args.Length == 1 && args[0].ToUpper() == "SaveSitesToRegistry".ToUpper())
            {
                try
                {
                    // called via mst
                    iisManager.SaveSitesToRegistry(Environment.MachineName);
                }
                catch (Exception ex)
                {
                    Logger.Log(ex.ToString());
                    return 1;
                }
            }
            else
            {
                try
                {
                    // The pool must exist first, because AssignVDirToAppPool binds the new
                    // directory to that pool by name.
                    iisManager.CreateAppPool("IIS://" + Environment.MachineName + "/W3SVC/AppPools");

                    int webSiteNum = 1; // default
                    if (args.Length >= 3)
                    {
                        webSiteNum = iisManager.GetSiteNumBySiteName(Environment.MachineName, args[2].Trim());
                    }

                    // Not a root directory; read and script access only.
                    string vDirMetaPath = iisManager.CreateVDir(args[0].Trim(), args[1].Trim(), false, true, false, false,
                                                                true, false, webSiteNum, Environment.MachineName);

                    iisManager.AssignVDirToAppPool(vDirMetaPath);
                }
                catch (Exception ex)
                {
                    Logger.Log(ex.ToString());
                    return 1;
                }
            }
            return 0;
        }
    }
}
