/*
 * Runs the service in the foreground: it configures logging, then starts a ConverterService
 * through its Launch method.
 */
namespace SOLDEVO.Briefcase.Service
{
    static class ConsoleHost
    {
        public static void Launch()
        {
            Program.ConfigureLog4Net();
            var converterService = new ConverterService();
            converterService.Launch();
        }
    }
}
