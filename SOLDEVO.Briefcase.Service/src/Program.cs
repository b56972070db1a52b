/*
 * Entry point that installs or uninstalls the Windows service, runs it in the console, or hands it
 * to the service control manager. A single argument such as -install, /u or -c picks one of the
 * first three, and Main returns afterwards. Any other argument list starts the service with
 * console output discarded. ConfigureLog4Net is shared with the console host, so both paths set up
 * logging the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using log4net;
using log4net.Config;

namespace SOLDEVO.Briefcase.Service
{
    static class Program
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(Program));
        public static readonly object lockObj = new object();
        public static readonly Dictionary<string, object> ConfigCache = new Dictionary<string, object>();

        /// <summary>
        /// Prefers log4net.xml next to the executable; if that file is missing or cannot be
        /// applied, log4net falls back to its default configuration from the application config
        /// file.
        /// </summary>
        public static void ConfigureLog4Net()
        {
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.xml");
            if (File.Exists(configPath))
            {
                try
                {
                    using (var fileStream = new FileStream(configPath, FileMode.Open))
                    {
                        XmlConfigurator.Configure(fileStream);
                        fileStream.Close();
                    }
                }
                catch
                {
                    XmlConfigurator.Configure();
                }
            }
            else
            {
                XmlConfigurator.Configure();
            }
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            if (args != null)
            {
                // Only one argument of two or more characters is treated as a switch; with a - or
                // / prefix, the name is matched case-insensitively.
                if (args.Length == 1 && args[0].Length>1)                
                {
                    if (args[0][0] == '-' || args[0][0] == '/')
                    {
                        switch (args[0].Substring(1).ToLower())
                        {
                            case "install":
                            case "i":
#pragma warning disable 219
                                bool result = SelfInstaller.InstallMe();
#pragma warning restore 219
                                break;
                            case "uninstall":
                            case "u":
                                SelfInstaller.UninstallMe();
                                break;
                            case "console":
                            case "c":
                                ConsoleHost.Launch();
                                break;
                            // An unknown switch does nothing, and Main still returns without
                            // starting the service.
                            default:

                                break;
                        }
                        return;
                    }
                }
            }
            // Running as a service, console output goes nowhere, so logging happens through
            // log4net alone.
            Console.SetOut(new StreamWriter(Stream.Null));
            Console.SetError(new StreamWriter(Stream.Null));
            ConfigureLog4Net();

            ServiceBase[] servicesToRun = new ServiceBase[] { new ConverterService() };
            ServiceBase.Run(servicesToRun);
        }
    }
}
