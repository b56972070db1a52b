using System;
using System.Net;
using System.Threading;

namespace Briraria.Delo96.WF.Services
{
    /// <summary>
    /// Запуск службы подсистемы управления процессами: наблюдатель WorkflowWatcher работает,
    /// пока процесс не получит Ctrl+C или SIGTERM. Аргумент - имя службы (по умолчанию DeloWF).
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            string name = args.Length > 0 ? args[0] : "DeloWF";
            Logger.SetSource(name);

            WorkflowWatcher watcher = new WorkflowWatcher();
            watcher.OnServiceValidating += IsThisMachine;
            watcher.Startup(name);
            Console.WriteLine("Служба {0} запущена. Остановка: Ctrl+C.", name);

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) { e.Cancel = true; stop.Set(); };
            // SIGTERM and SIGINT without a terminal: Mono's own UnixSignal (Mono.Posix), taken by name.
            const string posix = ", Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";
            Type signal = Type.GetType("Mono.Unix.UnixSignal" + posix);
            if (signal != null)
            {
                Type signum = Type.GetType("Mono.Unix.Native.Signum" + posix);
                Array signals = Array.CreateInstance(signal, 2);
                signals.SetValue(Activator.CreateInstance(signal, Enum.Parse(signum, "SIGTERM")), 0);
                signals.SetValue(Activator.CreateInstance(signal, Enum.Parse(signum, "SIGINT")), 1);
                Thread waiter = new Thread(delegate() { signal.GetMethod("WaitAny", new[] { signals.GetType() }).Invoke(null, new object[] { signals }); stop.Set(); });
                waiter.IsBackground = true;
                waiter.Start();
            }
            stop.WaitOne();

            watcher.Shutdown();
            while (!watcher.IsDown)
                Thread.Sleep(200);
            Console.WriteLine("Служба остановлена.");
        }

        /// <summary>
        /// Запись службы относится к этому компьютеру, если её хост - имя этой машины, localhost
        /// или адрес обратной петли.
        /// </summary>
        static bool IsThisMachine(string host, int port, string serviceName)
        {
            IPAddress address;
            return string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || (IPAddress.TryParse(host, out address) && IPAddress.IsLoopback(address));
        }
    }
}
