/*
 * Builds application domains from a service config file and creates instances of a type inside a
 * given domain.
 */
using System;
using System.IO;

namespace Briraria.Delo96.WF.Services
{
    public class AppDomainHelper
    {
        public static T CreateInAppDomain<T>(AppDomain domain, object[] args)
        {
            T result = default(T);

            // A null domain returns default(T) rather than throwing.
            if (domain != null)
            {
                // false makes the type-name lookup case-sensitive, and args select the
                // constructor.
                result = (T)domain.CreateInstanceAndUnwrap(
                    typeof(T).Assembly.FullName, typeof(T).FullName, false,
                    System.Reflection.BindingFlags.Default, null, args, null, null, null);
            }

            return result;
        }

        public static AppDomain CreateInitializedAppDomain(string friendlyName, string serviceConfigFilePath)
        {
            AppDomainSetup setup = new AppDomainSetup();
            setup.ConfigurationFile = serviceConfigFilePath;            
            // Assemblies are probed from the config file's directory.
            setup.ApplicationBase = Path.GetDirectoryName(serviceConfigFilePath);
            // Unnamed domains get a random GUID name.
            string domainFriendlyName = friendlyName == null ? Guid.NewGuid().ToString() : friendlyName;
            AppDomain domain = AppDomain.CreateDomain(domainFriendlyName, null, setup);
            return domain;
        }
    }
}
