// Stand-in for the host document system's API (Briraria.Delo.*), which can't be had here:
// the host's trace, written to the console's error stream through System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace Briraria.Delo.Diagnostics
{
    public static class AppTrace
    {
        static AppTrace()
        {
            if (Trace.Listeners.Count <= 1)
                Trace.Listeners.Add(new ConsoleTraceListener(true));
        }

        /// <summary>Traces an error and returns an exception with its text, for the caller to throw.</summary>
        public static Exception Err(string format, params object[] args)
        {
            var text = Write("ERROR", format, args);
            return new ApplicationException(text);
        }

        public static void Warn(string format, params object[] args) { Write("WARN", format, args); }

        public static void Info(string format, params object[] args) { Write("INFO", format, args); }

        public static void Verbose(string format, params object[] args) { Write("VERBOSE", format, args); }

        private static string Write(string level, string format, object[] args)
        {
            var text = args == null || args.Length == 0 ? format : string.Format(format, args);
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}", DateTime.Now, level, text));
            return text;
        }
    }
}
