/*
 * Installs or uninstalls this executable as a service by running the framework installer over its
 * own assembly; each method returns false instead of throwing when that fails.
 */
using System.Configuration.Install;
using System.Reflection;

namespace SOLDEVO.Briefcase.Service
{
    public static class SelfInstaller
    {
        private static readonly string _exePath = Assembly.GetExecutingAssembly().Location;

        public static bool InstallMe()
        {
            try
            {
                ManagedInstallerClass.InstallHelper(new[] { _exePath });
            }
            catch
            {
                return false;
            }
            return true;
        }

        public static bool UninstallMe()
        {
            try
            {
                // The /u switch selects uninstall for the same assembly path.
                ManagedInstallerClass.InstallHelper(new[] { "/u", _exePath });
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
