// Stand-in for the host document system's API (Briraria.Delo.*), which can't be had here:
// the host's trace, written to the console's error stream through System.Diagnostics.Trace.
using System;
using System.Diagnostics;
using Briraria.Delo.Diagnostics;

namespace Briraria.Delo.Common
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
            var key = DeloTraceContext.RequestKey == null ? "" : " [" + DeloTraceContext.RequestKey +
                (DeloTraceContext.UserName == null ? "" : " " + DeloTraceContext.UserName) + "]";
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2} {3}", DateTime.Now, level, key, text));
            return text;
        }
    }

    /// <summary>The trace that workflows write to: AppTrace inside the calling instance's trace context.</summary>
    public static class WFAppTrace
    {
        private static Func<IDisposable> _initializer;

        public static void SetDeloTraceContextInitializer(Func<IDisposable> initializer) { _initializer = initializer; }

        public static Exception Err(string format, params object[] args)
        {
            using (Enter()) return AppTrace.Err(format, args);
        }

        public static void Info(string format, params object[] args)
        {
            using (Enter()) AppTrace.Info(format, args);
        }

        private static IDisposable Enter()
        {
            try { return _initializer == null ? null : _initializer(); }
            catch (Exception) { return null; } // outside a workflow instance there is no context to enter
        }
    }
}

namespace Briraria.Delo.Diagnostics
{
    /// <summary>The thread's trace context: which part of the host writes, and for whom.</summary>
    public static class DeloTraceContext
    {
        [ThreadStatic] private static string _requestKey;
        [ThreadStatic] private static string _userName;

        public static string RequestKey { get { return _requestKey; } set { _requestKey = value; } }
        public static string UserName { get { return _userName; } set { _userName = value; } }
    }
}
