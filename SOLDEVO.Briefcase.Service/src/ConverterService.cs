/*
 * Runs the briefcase Windows service: a WebSocket server for devices plus named background
 * processes for cleaning, conversion and mail. OnStart loads settings from the entity database,
 * may compile Configure.cs from the storage folder, routes text and binary frames to
 * CommandProcessor and starts processes as the settings allow. Processes sit in a name-keyed
 * registry, and the same Lock guards the per-session collections that WebSocketHelper edits.
 * Stopping sets every stop flag and waits for IsStopped.
 */
namespace SOLDEVO.Briefcase.Service
{
	using System;
	using System.CodeDom.Compiler;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.ServiceProcess;
	using System.Text;
	using System.Threading;

	using SOLDEVO.Briefcase.Common;
	using SOLDEVO.Briefcase.WF;
	using SOLDEVO.Briefcase.WF.Helpers;

	using log4net;

	using NHibernate;

	using SuperSocket.WebSocket;

	/// <summary>
	/// Словарь, индексатор которого для отсутствующего ключа возвращает null
	/// </summary>
	public class SessionDictionary<T> : Dictionary<string, T> where T : class
	{
		/// <summary>
		/// Hides the base indexer: a missing or null key gives null instead of throwing, while the
		/// setter still adds or replaces.
		/// </summary>
		public new T this[string key]
		{
			get { T value; return key != null && TryGetValue(key, out value) ? value : null; }
			set { base[key] = value; }
		}
	}

	/// <summary>
	/// Служба портфеля: вебсокет-сервер для устройств и фоновые процессы (почта, конвертация, очистка)
	/// </summary>
	public class ConverterService : ServiceBase
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(ConverterService));

		/// <summary>Порт вебсокет-сервера, когда в настройках он не задан (0)</summary>
		private const int DefaultSocketPort = 2012;

		/// <summary>Настройки сервиса (из базы сущностей)</summary>
		public static MobileChiefSettings Settings;
		/// <summary>Процессы рассылки сообщений по идентификатору сессии</summary>
		public static readonly SessionDictionary<MessageCollector> Threads = new SessionDictionary<MessageCollector>();
		/// <summary>Подключенные клиенты и время подключения</summary>
		public static readonly Dictionary<string, DateTime> Clients = new Dictionary<string, DateTime>();
		/// <summary>Подключенные серверы (SRVLOGIN) и время подключения</summary>
		public static readonly Dictionary<string, DateTime> Servers = new Dictionary<string, DateTime>();
		/// <summary>Открытые сессии</summary>
		public static readonly List<WebSocketSession> Connections = new List<WebSocketSession>();
		/// <summary>
		/// Guards Processes, Threads, Clients, Servers and Connections, including in
		/// WebSocketHelper.RemoveConnection.
		/// </summary>
		public static readonly object Lock = new object();
		/// <summary>Скомпилированный Configure.cs из StorageDir (или null)</summary>
		public static object CompilerResults;

		/// <summary>
		/// Entries are never removed here, so a stopped process stays registered until Start
		/// replaces it.
		/// </summary>
		private static readonly Dictionary<string, IServerProcess> Processes = new Dictionary<string, IServerProcess>();
		private static WebSocketServer _server;
		/// <summary>
		/// Set by Enter, Ctrl+C or OnStop; Launch blocks on it.
		/// </summary>
		private readonly ManualResetEvent _stopped = new ManualResetEvent(false);

		public ConverterService()
		{
			ServiceName = "SOLDEVO.Briefcase.Service";
		}

		/// <summary>Запуск в консоли: работает до Enter (или до остановки процесса)</summary>
		public void Launch()
		{
			// OnStart is called directly so a console run goes through the same startup as the
			// service host.
			OnStart(null);
			Console.WriteLine("Service started on port " + Settings.SocketPort + ". Press Enter to stop.");
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; _stopped.Set(); };
			// Background thread, so a pending ReadLine never keeps the process alive; a null read,
			// from closed input, does not stop the service.
			new Thread(() => { if (Console.ReadLine() != null) _stopped.Set(); }) { IsBackground = true }.Start();
			_stopped.WaitOne();
			StopProcesses();
			// Процессы, ждущие в паузе (до минуты после ошибки), не держат консольный запуск
			Environment.Exit(0);
		}

		protected override void OnStart(string[] args)
		{
			UpdateSettings();
			// A null StorageDir becomes an empty string, so the file is looked up relative to the
			// current directory.
			string code = Path.Combine(Settings.StorageDir ?? "", "Configure.cs");
			if (File.Exists(code))
				CompilerResults = EventsHelper.CompileAdditionalLibrary(Path.Combine(Settings.StorageDir, "dll"), File.ReadAllText(code, Encoding.GetEncoding(1251)));

			_server = new WebSocketServer();
			_server.Setup(Settings.SocketPort, Settings.UseWss ? Settings.WssPath : null, Settings.WssPassword);
			// When ParseString returns null an empty Command is processed instead; the sender is
			// the chief id of the session's MessageCollector.
			_server.NewMessageReceived += (s, text) => Reply(s, CommandProcessor.ProcessClientCommand(Command.ParseString(text, Sender(s)) ?? new Command(), s), false);
			_server.NewDataReceived += OnData;
			_server.SessionClosed += s => WebSocketHelper.RemoveConnection(s, false);
			_server.Start();

			StartFileCleaner();
			// Conversion clients run only when conversion is not done externally, and the mail
			// processes only when mail is in use.
			if (!Settings.ConvertExternally)
			{
				StartConversionClient();
				StartPriorityConversionClient();
			}
			if (!Settings.DoNotUseMail)
			{
				StartMailReceiver();
				StartMailSender();
				StartPriorityMailSender();
				StartCollisionSender();
			}
		}

		/// <summary>Остановка службы: процессы замечают флаг остановки в пределах ~10 с, застрявший держит ее не дольше 30 с</summary>
		protected override void OnStop()
		{
			List<IServerProcess> processes = StopProcesses();
			// Polls every 100 ms until all report IsStopped or 30 s pass; setting _stopped
			// afterwards also releases a console Launch.
			for (DateTime end = DateTime.Now.AddSeconds(30); processes.Any(p => !p.IsStopped) && DateTime.Now < end; )
				Thread.Sleep(100);
			_stopped.Set();
		}

		private static List<IServerProcess> StopProcesses()
		{
			if (_server != null) _server.Stop();
			lock (Lock)
			{
				// Snapshot of the named processes and the per-session MessageCollectors, returned
				// so OnStop waits on exactly this set.
				List<IServerProcess> processes = Processes.Values.Concat(Threads.Values.Cast<IServerProcess>()).ToList();
				foreach (var p in processes) p.Stop();
				return processes;
			}
		}

		private static string Sender(WebSocketSession session)
		{
			// Null when the session has no collector, and commands are then parsed with a null
			// sender.
			MessageCollector runner = Threads[session.SessionID];
			return runner == null ? null : runner.ChiefId;
		}

		/// <summary>Бинарный кадр: заголовок команды, "###", данные</summary>
		private static void OnData(WebSocketSession session, byte[] data)
		{
			byte[] sep = Encoding.UTF8.GetBytes("###");
			// Linear search for the first "###"; e.g. for the 10-byte frame "AB###12345" it stops
			// at i = 2, so the header is "AB" and the payload is the 5 bytes after it.
			int i = 0;
			while (i + sep.Length <= data.Length && !(data[i] == sep[0] && data[i + 1] == sep[1] && data[i + 2] == sep[2])) i++;
			// A frame without the separator is dropped with no reply.
			if (i + sep.Length > data.Length) return;
			byte[] bytes = new byte[data.Length - i - sep.Length];
			Array.Copy(data, i + sep.Length, bytes, 0, bytes.Length);
			// Only the bytes before the separator are decoded as UTF-8, so the payload can hold
			// any bytes.
			Command command = Command.ParseString(Encoding.UTF8.GetString(data, 0, i), Sender(session)) ?? new Command();
			Reply(session, CommandProcessor.ProcessClientCommand(command, bytes, session), true);
		}

		private static void Reply(WebSocketSession session, Command response, bool binary)
		{
			// A null response from CommandProcessor means nothing is sent back.
			if (response == null) return;
			if (binary) WebSocketHelper.SendBinaryCommand(session, response);
			else WebSocketHelper.SendCommand(session, response);
		}

		/// <summary>Перечитывает настройки из базы сущностей</summary>
		public static void UpdateSettings()
		{
			using (ISession session = NHibernateHelper.OpenSession())
			{
				MobileChiefSettings settings = new UserRepository().GetSettings(session);
				// Missing settings stop startup here, because OnStart and the processes read
				// Settings without null checks.
				if (settings == null)
					throw new InvalidOperationException("No MobileChiefSettings in the entity database");
				// E.g. a stored port of 0 gives port 2012 for the socket server and the console
				// message.
				if (settings.SocketPort == 0)
					settings.SocketPort = DefaultSocketPort;
				// Published only after the port fix-up, so this method never exposes port 0.
				Settings = settings;
			}
		}

		private static void Start(string name, IServerProcess process)
		{
			lock (Lock)
			{
				// A name whose process is still running is left alone; a stopped one is replaced
				// by the new instance.
				if (Check(name)) return;
				Processes[name] = process;
				new Thread(process.Run) { IsBackground = true, Name = name }.Start();
			}
		}

		private static void Stop(string name)
		{
			lock (Lock)
			{
				IServerProcess process;
				// Unknown names are ignored; the entry stays registered, so Check reports it
				// running until its IsStopped turns true.
				if (Processes.TryGetValue(name, out process)) process.Stop();
			}
		}

		private static bool Check(string name)
		{
			IServerProcess process;
			// Takes no lock itself; Start calls it while already holding Lock.
			return Processes.TryGetValue(name, out process) && !process.IsStopped;
		}

		public static void StartFileCleaner() { Start("FileCleaner", new FileCleaner()); }
		/// <summary>
		/// The priority and normal variants share a class and differ only in the flag passed in.
		/// </summary>
		public static void StartConversionClient() { Start("ConversionClient", new ConversionClient(false)); }
		public static void StartPriorityConversionClient() { Start("PriorityConversionClient", new ConversionClient(true)); }
		public static void StartMailSender() { Start("MailSender", new MailSender()); }
		public static void StartPriorityMailSender() { Start("PriorityMailSender", new MailSender { priority = true }); }
		public static void StartMailReceiver() { Start("MailReceiver", new MailReciever()); }
		public static void StartCollisionSender() { Start("CollisionSender", new CollisionSender()); }
		public static void StopFileCleaner() { Stop("FileCleaner"); }
		public static void StopConversionClient() { Stop("ConversionClient"); }
		public static void StopPriorityConversionClient() { Stop("PriorityConversionClient"); }
		public static void StopMailSender() { Stop("MailSender"); }
		public static void StopPriorityMailSender() { Stop("PriorityMailSender"); }
		public static void StopMailReceiver() { Stop("MailReceiver"); }
		public static void StopCollisionSender() { Stop("CollisionSender"); }
		public static bool CheckFileCleanerStatus() { return Check("FileCleaner"); }
		public static bool CheckConversionClentStatus() { return Check("ConversionClient"); }
		public static bool CheckPriorityConversionClentStatus() { return Check("PriorityConversionClient"); }
		public static bool CheckMailSenderStatus() { return Check("MailSender"); }
		public static bool CheckPriorityMailSenderStatus() { return Check("PriorityMailSender"); }
		public static bool CheckMailReceiverStatus() { return Check("MailReceiver"); }
		public static bool CheckCollisionSenderStatus() { return Check("CollisionSender"); }

		/// <summary>
		/// Клиент конвертации: очередь посылок (обычная или приоритетная), новостей и совещаний
		/// </summary>
		private class ConversionClient : IServerProcess
		{
			private readonly bool _priority;
			/// <summary>
			/// Volatile so the Run thread sees Stop called from another thread without a lock.
			/// </summary>
			private volatile bool _stop;
			/// <summary>
			/// Set in Run's finally, so it turns true however the loop ends.
			/// </summary>
			public bool IsStopped { get; private set; }

			public ConversionClient(bool priority) { _priority = priority; }

			public void Stop() { _stop = true; }

			public void Run()
			{
				try
				{
					while (!_stop)
					{
						try
						{
							foreach (ConvertionThread item in Queue())
							{
								// Checked between items, so a stop takes effect after the current
								// conversion rather than after the whole queue.
								if (_stop) break;
								item.ConvertHttpDirectory();
							}
						}
						catch (Exception ex)
						{
							// A failed pass is logged, and the loop goes on after the pause.
							Logger.Error(ex.Message, ex);
						}
						// Ten one-second sleeps instead of one ten-second sleep, so Stop is
						// noticed within about a second.
						for (int i = 0; i < 10 && !_stop; i++) Thread.Sleep(1000);
					}
				}
				finally
				{
					IsStopped = true;
				}
			}

			private List<ConvertionThread> Queue()
			{
				// One settings snapshot per pass, so UpdateSettings swapping Settings midway
				// cannot mix values.
				MobileChiefSettings settings = Settings;
				// E.g. a priority client with an empty PrioritySrvAddress falls back to
				// ConversionServiceAddress.
				string address = _priority && !string.IsNullOrEmpty(settings.PrioritySrvAddress) ? settings.PrioritySrvAddress : settings.ConversionServiceAddress;
				Func<string, ConvertEntityType, ConvertionThread> item = (dir, type) => new ConvertionThread
				{
					Directory = dir, EntityType = type, ServiceAddress = address,
					UseConversion = settings.UseConvertionService, CacheDir = settings.RequestCreateSettings.GetCacheDir()
				};
				var list = new List<ConvertionThread>();
				using (ISession session = NHibernateHelper.OpenSession())
				{
					foreach (Parcel parcel in new ParcelRepository().GetParcelsToConvert(session, _priority))
					{
						ConvertionThread t = item(Path.Combine(Path.Combine(settings.RequestCreateSettings.GetHttpOutDir(), parcel.ParcelIdentifier.Adressee), parcel.ParcelIdentifier.Key), ConvertEntityType.Parcel);
						t.Id = parcel.ParcelIdentifier;
						list.Add(t);
					}
					// The priority client converts parcels only; news and meetings go through the
					// normal client.
					if (_priority) return list;
					var repository = new UserRepository();
					foreach (News news in repository.GetNewsToConvert(session))
					{
						ConvertionThread t = item(Path.Combine(settings.RequestCreateSettings.GetNewsDir(), news.Id.ToString()), ConvertEntityType.News);
						t.NewsId = news.Id;
						list.Add(t);
					}
					foreach (Meeting meeting in repository.GetMeetingsToConvert(session))
					{
						ConvertionThread t = item(Path.Combine(settings.RequestCreateSettings.GetMeetingAttachmentsDir(), meeting.Id.ToString()), ConvertEntityType.Meeting);
						// Meeting ids are stored in NewsId too; EntityType tells the two apart.
						t.NewsId = meeting.Id;
						list.Add(t);
					}
				}
				return list;
			}
		}
	}
}
