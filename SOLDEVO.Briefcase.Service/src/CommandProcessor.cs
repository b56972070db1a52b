/*
 * Routes commands that arrive over a WebSocket session to handler methods, choosing each handler
 * by the command's Type string: one table covers text commands and a second covers commands that
 * carry a byte payload. The handlers share static registries in ConverterService. Connect fills
 * Clients, Connections and Threads, which holds one MessageCollector per SessionID, and
 * ServerLoginCommand fills Servers; CheckConnection later lets a session through only if it
 * appears in Threads or Servers. Handlers change a collector's in-memory Messages only while
 * holding its _lock, and they persist messages, file parts, parcels and geo positions through
 * short-lived NHibernate sessions. Uploaded parts are joined on a new thread and passed to
 * UserHelper.ProcessZip. Requested data is written to a file that SaveFileParts cuts into
 * 51200-byte parts, each queued as an "SD" message.
 */
namespace SOLDEVO.Briefcase.Service
{
	using System;
	using System.CodeDom.Compiler;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Threading;
	using System.Web;

	using SOLDEVO.Briefcase.Common;
	using SOLDEVO.Briefcase.WF;
	using SOLDEVO.Briefcase.WF.Parser;
	using SOLDEVO.Briefcase.WF.Types;
	using Utils = SOLDEVO.Briefcase.WF.Types.Utils;

	using log4net;

	using NHibernate;

	using SuperSocket.WebSocket;

	/// <summary>
	/// Представляет обработку различных команд, поступающих с клиента по вебсокету
	/// </summary>
	public class CommandProcessor
	{
		#region Private properties

		/// <summary>
		/// Общий логгер сохранения для событий уровня debug
		/// </summary>
		private static readonly ILog Logger = LogManager.GetLogger(typeof(CommandProcessor));

		/// <summary>
		/// Cписок делегатов, описывающих обработку различных типов сообщений
		/// </summary>
		private static readonly Dictionary<string, CommandDelegate> CommandTypes = new Dictionary<string, CommandDelegate>
		{
			{ "CONNECT", ConnectCommand },
			{ "OK", OkCommand },
			{ "RCVD", RecievedCommand },
			{ "ERROR", ErrorCommand },
			{ "STATUS", StatusCommand },
			{ "SRVLOGIN", ServerLoginCommand },
			{ "SRVSTATUS", ServerStatusCommand },
			{ "SRVSTOP", ServerStopCommand },
			{ "SRVSTART", ServerStartCommand },
			{ "CHECK", CheckCommand },
			{ "MSG", MessageCommand },
			{ "BCST", BroadcastCommand },
			{ "GMSG", GeoMessageCommand },
			{ "GEO", SaveGeoPositionCommand },
			{ "SD", SendDataCommand },
			{ "GD", GetDataCommand },
			{ "CD", CheckDataCommand },
			{ "LST", CachedMessagesCommand }
		};

		/// <summary>
		/// Cписок делегатов, описывающих обработку различных типов бинарных сообщений
		/// </summary>
		private static readonly Dictionary<string, CommandDelegateWithData> CommandTypesWithData = new Dictionary<string, CommandDelegateWithData>
		{
			{ "CONNECT", BinaryConnectCommand },
			{ "OK", BinaryOkCommand },
			{ "RCVD", BinaryRecievedCommand },
			{ "ERROR", BinaryErrorCommand },
			{ "STATUS", BinaryStatusCommand },
			{ "MSG", BinaryMessageCommand },
			{ "GMSG", BinaryGeoMessageCommand },
			{ "GEO", BinarySaveGeoPositionCommand },
			{ "SD", SendDataCommandWithData },
			{ "GD", GetDataCommandWithData },
			{ "CD", CheckDataCommandWithData },
			{ "LD", BinaryLoadedCommand },
			{ "MAIL", BinaryMailCommand }
		};
		#endregion

		#region Private methods

		/// <summary>
		/// Обработчик команды подключения к серверу
		/// </summary>
		/// <param name="command">Полученая команда</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду, который будет отправлен клиенту</returns>
		private static Command ConnectCommand(Command command, WebSocketSession context)
		{
			// Value has the form "login:password" and is split at the first colon only, so
			// "name:pa:ss" yields login "name" and password "pa:ss". A value with no colon, or
			// with the colon at position 0, is taken whole as the login with an empty password.
			string key = command.Key;
			string loginValue = command.Value;

			string login = string.Empty;
			string password = string.Empty;

			if (!string.IsNullOrEmpty(loginValue))
			{
				login = command.Value;
				password = string.Empty;

				int index = command.Value.IndexOf(':');

				if (index > 0)
				{
					login = command.Value.Substring(0, index);
					password = command.Value.Substring(index + 1);
				}
			}

			// Passing null for parameters marks this as the text path: Connect passes "parameters
			// != null" to MessageCollector, so text connects give it false and binary connects
			// give it true.
			return Connect(context, key, login, password, null);
		}

		/// <summary>
		/// Обработчик соединения с сокета
		/// </summary>
		/// <param name="context">Сессия пользователя</param>
		/// <param name="key">Ключ сообщения</param>
		/// <param name="login">Логин пользователя</param>
		/// <param name="password">Пароль</param>
		/// <param name="parameters">Параметры, полученные в GET-запросе</param>
		/// <returns>Ответ на команду</returns>
		private static Command Connect(WebSocketSession context, string key, string login, string password, Dictionary<string, string> parameters)
		{
			// A session already present in Clients gets an "OK" reply and nothing is registered
			// again, so a repeated CONNECT on the same socket has no side effects.
			if (ConverterService.Clients.ContainsKey(context.SessionID))
			{
				return new Command { Key = key, Type = "OK", Value = "Already connected" };
			}

			try
			{
				// Debug output is suppressed for remote addresses that begin with either of two
				// fixed textual prefixes; the test is a plain string prefix comparison on the
				// address text.
				string address = context.RemoteEndPoint.Address.ToString();
				if (!address.StartsWith("203.0.113.1") && !address.StartsWith("203.0.113.2"))
				{
					Logger.Debug("Authorizing");
				}

				User user = null;
				// An empty login skips UserHelper.GetUser entirely, so user stays null and the
				// caller receives the ERROR reply below.
				if (!string.IsNullOrEmpty(login))
				{
					if (!address.StartsWith("203.0.113.1") && !address.StartsWith("203.0.113.2"))
					{
						Logger.Debug("login: " + login);
					}

					user = UserHelper.GetUser(login, password, parameters);
				}

				// Неправильные id и пароль - возвращаем ошибку
				if (user == null)
				{
					return new Command { Key = key, Type = "ERROR", Value = "Unknown user name or password" };
				}

				// Если такой пользователь уже коннектится - удаляем все подключения старых клиентов
				if (ConverterService.Threads.Values.Any(t => t.ChiefId == login))
				{
					// Sessions whose collector has the same ChiefId as this login belong to
					// earlier connections of the same user. They are looked up in Connections by
					// SessionID and removed with WebSocketHelper.RemoveConnection before the new
					// session is registered. The Any test outside the lock is repeated by the
					// Where inside it.
					lock (ConverterService.Lock)
					{
						// The matching ids are copied into a list first, so the loop works on a
						// snapshot and not on the live Threads dictionary while connections are
						// being removed.
						List<string> idList = ConverterService.Threads.Where(p => p.Value.ChiefId == login).Select(v => v.Key).ToList();
						foreach (string id in idList)
						{
							// The loop variable is copied into a local so that each lambda passed
							// to FirstOrDefault captures its own value.
							string i = id;
							WebSocketSession session = ConverterService.Connections.FirstOrDefault(c => c.SessionID == i);
							if (session != null)
							{
								WebSocketHelper.RemoveConnection(session, false);
							}
						}
					}
				}

				// Registration happens in this order: Clients, Connections, then the collector
				// thread is started and added to Threads. CheckConnection looks at Threads, so
				// other handlers reject this session until the last of these steps has run.
				// Clients.Add throws on a duplicate key, and that exception is turned into the
				// ERROR reply below.
				ConverterService.Clients.Add(context.SessionID, DateTime.Now);
				ConverterService.Connections.Add(context);

				// Each connected session gets its own MessageCollector, built from the login, the
				// socket, the connect key and the binary flag; its Run loop executes on a
				// dedicated thread.
				MessageCollector runner = new MessageCollector(login, context, key, parameters != null);
				Thread thread = new Thread(runner.Run);
				thread.Start();
				ConverterService.Threads.Add(context.SessionID, runner);
			}
			catch (Exception ex)
			{
				// Any failure during authorization or registration is logged, and its message text
				// is returned to the client in an ERROR reply.
				Logger.Error(ex.Message, ex);

				// что-то совсем пошло не так - вернем ошибку
				return new Command { Key = key, Type = "ERROR", Value = "Unexpected exception: " + ex.Message };
			}

			// команда успешного подключения не требует ответа
			return null;
		}

		/// <summary>
		/// Обработчик добавления координат местоположения пользователя
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command SaveGeoPositionCommand(Command command, WebSocketSession context)
		{
			// CheckConnection returns a value only for a session that is registered in neither
			// Threads nor Servers; most handlers below repeat this guard before doing any work.
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			// GetSender returns an empty string when the session has neither a collector nor a
			// server entry; in that case the position is dropped without a reply.
			string sender = GetSender(context);
			if (string.IsNullOrEmpty(sender))
			{
				return null;
			}

			// Value is expected to hold "latitude,longitude,timestamp", optionally wrapped in
			// square brackets. For example "[1.5,2.25,T]" is trimmed to "1.5,2.25,T" and splits
			// into three fields; any other field count returns null without storing anything.
			string coord = command.Value;
			if (coord.StartsWith("[") && coord.EndsWith("]"))
			{
				coord = coord.Substring(1, coord.Length - 2);
			}

			string[] geoValues = coord.Split(',');
			if (geoValues.Length != 3)
			{
				return null;
			}

			try
			{
				// InvariantCulture makes '.' the decimal separator whatever the server locale is.
				// Any parse failure is caught by the outer catch, logged, and answered with null.
				double latitude = double.Parse(geoValues[0], CultureInfo.InvariantCulture);
				double longtitude = double.Parse(geoValues[1], CultureInfo.InvariantCulture);
				DateTime tStamp = DateTime.Parse(geoValues[2], CultureInfo.InvariantCulture);

				UserRepository repository = new UserRepository();
				Guid requestId;

				// The command Key is used as the request id when it is a GUID; otherwise a fresh
				// GUID is used, so the stored position always carries a RequestId.
				try
				{
					requestId = Guid.Parse(command.Key);
				}
				catch (Exception)
				{
					requestId = Guid.NewGuid();
				}

				using (ISession session = NHibernateHelper.OpenSession())
				{
					UserGeoPosition geoPosition = new UserGeoPosition { Email = sender, Longitude = longtitude, Latitude = latitude, TStamp = tStamp, RequestId = requestId };
					repository.SaveObject(geoPosition, session);
				}

				// After the position is saved, the message that requested it is removed from the
				// collector while its lock is held. With a Key that is not a GUID, Guid.Parse
				// throws here after the position is already stored, and the outer catch logs the
				// error.
				MessageCollector runner = ConverterService.Threads[context.SessionID];
				if (runner != null)
				{
					lock (runner._lock)
					{
						using (ISession session = NHibernateHelper.OpenSession())
						{
							SocketMessage message = new UserRepository().GetMessage(Guid.Parse(command.Key), session);
							runner.RemoveMessage(command.Key, message, session);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex.Message, ex);
			}

			return null;
		}

		/// <summary>
		/// Обработчик подтверждения получения сообщения пользователем
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command OkCommand(Command command, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			// The in-memory lookup is tried first. A match of type GEO is passed on to the geo
			// handler; any other match is only flagged Processed and Confirmed, and the database
			// is not touched.
			MessageCollector runner = ConverterService.Threads[context.SessionID];
			if (runner != null)
			{
				bool flag = false;
				
				try
				{
					// Monitor.Enter with a ref flag lets the finally block release the lock only
					// if it was actually taken. The lock stays held across the database work and
					// across the nested call to SaveGeoPositionCommand, which locks the same
					// object again; Monitor is reentrant, so the same thread can take it a second
					// time.
					Monitor.Enter(runner._lock, ref flag);

					// FirstOrDefault takes the first entry whose key equals the command Key. The
					// same query runs again on the next line to get the value.
					if (runner.Messages.Select(m => { return m; }).Where(m => m.Key == command.Key).Select(m => m.Value).FirstOrDefault() != null)
					{
						Command foundCommand = runner.Messages.Select(m => { return m; }).Where(m => m.Key == command.Key).Select(m => m.Value).FirstOrDefault();
						if (foundCommand != null)
						{
							if (foundCommand.Type == "GEO")
							{
								// Returning from inside the try still runs the finally block, so
								// the monitor is released after the geo handler finishes.
								return SaveGeoPositionCommand(command, context);
							}

							foundCommand.Processed = true;
							foundCommand.Confirmed = true;
							Logger.Debug("Marked message processed: " + command.Key);
						}
					}
					else
					{
						// A key not held in memory is looked up in the database by GUID. A Key
						// that is not a GUID throws FormatException out of the handler, and the
						// finally block still releases the lock.
						using (ISession session = NHibernateHelper.OpenSession())
						{
							SocketMessage message = new UserRepository().GetMessage(Guid.Parse(command.Key), session);
							if (message != null)
							{
								Logger.Debug("Marked message processed: " + message.Id);

								// Если получено подтверждение о полбучении гео-запроса, высылаем координаты
								if (message.Type == "GEO")
								{
									return SaveGeoPositionCommand(command, context);
								}

								// отметим старое сообщение, как устаревшее
								if (message.Type == "SQL")
								{
									// The SQL branch and the general branch make the same
									// RemoveMessage call; the two differ only in logging.
									runner.RemoveMessage(command.Key, message, session);
								}
								else
								{
									// удалим еще сообщение из памяти
									Logger.Debug("Removing message: " + message.Id);
									runner.RemoveMessage(command.Key, message, session);
								}
							}
						}
					}
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(runner._lock);
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Обработчик подтверждения получения сообщения клиентом
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command RecievedCommand(Command command, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			// MarkMessageRecieved is called under the collector lock whether or not the key is
			// present, whereas the binary variant checks ContainsKey first.
			MessageCollector runner = ConverterService.Threads[context.SessionID];
			if (runner != null)
			{
				bool flag = false;
				try
				{
					Monitor.Enter(runner._lock, ref flag);
					runner.MarkMessageRecieved(command.Key);
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(runner._lock);
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Обработчик запроса о статусе получения клиентом файла
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command CheckCommand(Command command, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			// Value is a login. The reply carries bool.ToString(), that is "True" or "False",
			// depending on whether any connected collector has that ChiefId.
			bool isTransfering = ConverterService.Threads.Any(p => p.Value.ChiefId == command.Value);

			return new Command { Key = command.Key, Type = "CHECK", Value = isTransfering.ToString() };
		}

		/// <summary>
		/// Обработчик отправки текстового сообщения пользователю
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command MessageCommand(Command command, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			string sender = GetSender(context);
			if (string.IsNullOrEmpty(sender))
			{
				return new Command { Type = "OK", Key = command.Key, Value = "OFFLINE" };
			}

			// Value has the form "[TO:]receiver:text" and is split at the first colon. For example
			// "TO:bob:hi:there" loses its prefix to become "bob:hi:there", so index is 3, the
			// receiver is "bob" and the text is "hi:there". A missing colon, or one at position 0,
			// produces the EMPTY reply.
			bool isEmpty = string.IsNullOrEmpty(command.Value);
			string value = command.Value ?? string.Empty;
			if (value.StartsWith("TO:"))
			{
				value = value.Substring(3);
			}

			int index = value.IndexOf(':');
			if (index <= 0)
			{
				isEmpty = true;
			}

			if (isEmpty)
			{
				return new Command { Type = "OK", Key = command.Key, Value = "EMPTY" };
			}

			string to = value.Substring(0, index);
			string textValue = value.Substring(index + 1);

			using (ISession session = NHibernateHelper.OpenSession())
			{
				// The message is only persisted, with priority 1 and the connected user or
				// "SERVER" as sender. The reply is a plain OK without a value, and "bob:" is saved
				// with empty text.
				SocketMessage message = new SocketMessage { Receiver = to, Sender = sender, Text = textValue, Priority = 1f };
				new UserRepository().SaveMessage(message, session);
				Logger.Debug("Saved message " + message.Id + ":" + textValue + " for " + to);
			}

			return new Command { Type = "OK", Key = command.Key };
		}

		/// <summary>
		/// Проверяет необходимость отсылки текущих координат пользователю
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command GeoMessageCommand(Command command, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			string sender = GetSender(context);
			if (string.IsNullOrEmpty(sender))
			{
				return new Command { Type = "OK", Key = command.Key, Value = "OFFLINE" };
			}

			// The value is parsed the same way as in MessageCommand, but nothing is stored. A
			// missing or malformed value returns null, and a well-formed one returns OK with
			// "EMPTY", so only the format of the value decides the reply.
			bool isEmpty = false;
			if (string.IsNullOrEmpty(command.Value))
			{
				isEmpty = true;
			}

			string value = command.Value ?? string.Empty;
			if (value.StartsWith("TO:"))
			{
				value = value.Substring(3);
			}

			int index = value.IndexOf(':');
			if (index <= 0)
			{
				isEmpty = true;
			}

			if (isEmpty)
			{
				return null;
			}

			return new Command { Type = "OK", Key = command.Key, Value = "EMPTY" };
		}

		/// <summary>
		/// Обработчик ответов об ошибках на сообщения клиента
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command ErrorCommand(Command command, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			// Client error text is logged unless the address matches one of the two excluded
			// prefixes, as in Connect.
			string address = context.RemoteEndPoint.Address.ToString();
			if (!address.StartsWith("203.0.113.1") && !address.StartsWith("203.0.113.2"))
			{
				Logger.Debug("Client error message: " + command.Value);
			}

			UserRepository repository = new UserRepository();

			// isSendData selects the cleanup path. For an "SD" message the whole file transfer is
			// cancelled: every part with the same SourceId for this user is deleted along with its
			// queued messages, and any in-memory copies are flagged Processed.
			bool isSendData = false;
			try
			{
				using (ISession session = NHibernateHelper.OpenSession())
				{
					SocketMessage message = repository.GetMessage(Guid.Parse(command.Key), session);
					if (message != null)
					{
						isSendData = message.Type == "SD";
						if (isSendData)
						{
							// An exception anywhere in this block, such as a Key that is not a
							// GUID or a session missing from Threads, is logged. If it happens
							// before isSendData is set, the method continues on the plain removal
							// path below.
							MessageCollector runner = ConverterService.Threads[context.SessionID];
							lock (runner._lock)
							{
								message.Errors++;

								FilePart part = message.FilePart;
								IEnumerable<FilePart> parts = repository.GetFilePartsBySourceId(part.SourceId, runner.ChiefId, session);
								foreach (FilePart curPart in parts)
								{
									// Удаление команды вместе с записью о частях
									IEnumerable<SocketMessage> messages = repository.GetMessageByFilePartId(curPart.FilePartId.Id, session);
									if (messages != null)
									{
										foreach (SocketMessage m in messages)
										{
											repository.RemoveMessage(m, session);
											if (runner.Messages.ContainsKey(m.Id.ToString()))
											{
												runner.Messages[m.Id.ToString()].Processed = true;
											}
										}
									}

									repository.DeleteObject(curPart, session);
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex.Message, ex);
			}

			if (!isSendData)
			{
				// For a message that is not "SD", or one not found in the database, only this
				// message is removed through the collector, possibly with a null message.
				// Guid.Parse here is outside the try, so a Key that is not a GUID throws out of
				// the handler.
				MessageCollector runner = ConverterService.Threads[context.SessionID];
				if (runner != null)
				{
					lock (runner._lock)
					{
						using (ISession session = NHibernateHelper.OpenSession())
						{
							SocketMessage message = new UserRepository().GetMessage(Guid.Parse(command.Key), session);
							runner.RemoveMessage(command.Key, message, session);
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Обработчик рассылки сообщения всем руководителям и их сотрудникам
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command BroadcastCommand(Command command, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			string sender = GetSender(context);
			if (string.IsNullOrEmpty(sender))
			{
				return new Command { Type = "OK", Key = command.Key, Value = "OFFLINE" };
			}

			UserRepository repository = new UserRepository();
			using (ISession session = NHibernateHelper.OpenSession())
			{
				// GetChiefs is called with no filters. For each chief the recipients are the
				// chief's Email, the trimmed comma-separated EmailCopies and MirrorEmails entries,
				// and the Email of every worker with SendParcels set. Copies "x, y" add "x" and
				// "y".
				IEnumerable<Chief> chiefs = repository.GetChiefs(null, null, null, null, false, session, null);
				foreach (Chief chief in chiefs)
				{
					List<string> addresses = new List<string> { chief.Email };

					string copies = chief.EmailCopies;
					if (!string.IsNullOrEmpty(copies))
					{
						addresses.AddRange(copies.Split(',').Select(c => c.Trim()));
					}

					copies = chief.MirrorEmails;
					if (!string.IsNullOrEmpty(copies))
					{
						addresses.AddRange(copies.Split(',').Select(c => c.Trim()));
					}

					addresses.AddRange(chief.Workers.Where(w => w.SendParcels && !string.IsNullOrEmpty(w.Email)).Select(worker => worker.Email));

					// Duplicates are not removed, so an address listed twice gets two stored
					// messages. All messages for all chiefs are saved in the one session opened
					// above.
					foreach (string address in addresses)
					{
						SocketMessage message = new SocketMessage { Receiver = address, Sender = sender, Text = command.Value, Priority = 1f };
						repository.SaveMessage(message, session);
						Logger.Debug("Saved message " + message.Id + ":" + message.Text + " for " + address);
					}
				}
			}

			return new Command { Key = command.Key, Type = "OK" };
		}

		/// <summary>
		/// Обработчик запроса на получение списка кэшированных сообщений
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command CachedMessagesCommand(Command command, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			// Value names the addressee. The first collector with that ChiefId is used, which need
			// not be the caller's own session; if no such collector exists, the reply is null.
			string addressee = command.Value;
			Logger.Debug("Addressee: " + addressee);
			if (!string.IsNullOrEmpty(addressee))
			{
				Logger.Debug("Gathering cached commands for " + addressee);
				MessageCollector runner = ConverterService.Threads.FirstOrDefault(t => t.Value.ChiefId == addressee).Value;
				if (runner == null)
				{
					return null;
				}

				// Only messages that were already sent (Sent is not MinValue) or already received
				// are listed.
				IEnumerable<KeyValuePair<string, Command>> commands = runner.Messages.Where(m => m.Value.Sent != DateTime.MinValue || m.Value.Received);
				string values = string.Empty;
				if (commands != null)
				{
					List<string> ids = commands.Select(m => { return m.Value.MessageId; }).ToList();
					// Aggregate joins the ids with commas and puts no comma before the first one:
					// ids "1","2" give "" then "1" then "1,2". The reply value becomes
					// "addressee:1,2", or "addressee:" when the list is empty.
					values = ids.Aggregate(string.Empty, (current, id) => current + ((string.IsNullOrEmpty(current) ? string.Empty : ",") + id));
				}

				Logger.Debug("Addressee: " + addressee + ", values: " + values);

				return new Command { Key = command.Key, Type = "LST", Value = addressee + ":" + values };
			}

			return null;
		}

		/// <summary>
		/// Обработчик запроса получения списка кэшированных сообщений для пользователя
		/// </summary>
		/// <param name="sourceId">Идентификатор сообщения</param>
		/// <param name="login">Имя пользователя</param>
		/// <param name="runner">Алгоритм рассылки данных пользователю</param>
		/// <param name="key">Ключ сообщения</param>
		/// <returns>Ответ на команду</returns>
		private static Command CheckTransfer(string sourceId, string login, MessageCollector runner, string key)
		{
			// flag turns true as soon as any queued message is found for any part of sourceId.
			// Parts that have no messages do not count, so in that case the reply is "Not found".
			bool flag = false;
			using (ISession session = NHibernateHelper.OpenSession())
			{
				UserRepository repository = new UserRepository();
				IEnumerable<FilePart> fileParts = repository.GetFilePartsBySourceId(sourceId, login, session);
				foreach (FilePart part in fileParts)
				{
					IEnumerable<SocketMessage> messages = repository.GetMessageByFilePartId(part.FilePartId.Id, session);
					if (messages != null)
					{
						foreach (SocketMessage message in messages)
						{
							bool locker = false;
							try
							{
								// Each message has its delivery state reset (not received, not
								// sent, not processed, zero errors) and is saved. It is also
								// dropped from the collector's in-memory Messages, so only the
								// stored copy remains. The lock is taken once per message, not
								// around the whole loop.
								Monitor.Enter(runner._lock, ref locker);

								flag = true;
								message.Received = false;
								message.Sent = null;
								message.Processed = false;
								message.Errors = 0;
								repository.SaveObject(message);

								if (runner.Messages.ContainsKey(message.Id.ToString()))
								{
									runner.Messages.Remove(message.Id.ToString());
								}
							}
							finally
							{
								if (locker)
								{
									Monitor.Exit(runner._lock);
								}
							}
						}
					}
				}
			}

			if (!flag)
			{
				return new Command { Type = "ERROR", Key = key, Value = "Not found" };
			}

			return new Command { Type = "OK", Key = key };
		}

		/// <summary>
		/// Обработчик запроса на отправку данных пользователю
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command SendDataCommand(Command command, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			// A session registered only in Servers has no entry in Threads, so this indexer throws
			// for it.
			MessageCollector runner = ConverterService.Threads[context.SessionID];
			string login = runner.ChiefId;
			object locker = runner._lock;

			string message = command.Value;
			if (string.IsNullOrEmpty(message))
			{
				return new Command { Type = "ERROR", Key = command.Key, Value = "Unexpected message format" };
			}

			// Value has the form "id,index,count,base64data". The Base64 alphabet has no comma, so
			// a well-formed value always splits into exactly four fields.
			string[] parts = message.Split(',');
			if (parts.Length != 4)
			{
				return new Command { Type = "ERROR", Key = command.Key, Value = "Unexpected message format" };
			}

			string id = parts[0];
			if (string.IsNullOrEmpty(id))
			{
				return new Command { Type = "ERROR", Key = command.Key, Value = "Unexpected message format" };
			}

			string userTmpDir = Path.Combine(SettingsHelper.GetTmpInDir(ConverterService.Settings.RequestCreateSettings), login);
			// IsInsideFolder rejects any id that would resolve outside the user's temp folder,
			// such as one containing "..". It also rejects "." itself, because the resolved folder
			// lacks the trailing separator that the check requires.
			if (!IsInsideFolder(userTmpDir, Path.Combine(userTmpDir, id)))
			{
				return new Command { Type = "ERROR", Key = command.Key, Value = "Unexpected message format" };
			}

			// string.Intern returns a single shared instance for equal strings, so every thread
			// handling the same upload id serializes here, whichever session sends the part.
			lock (string.Intern(id))
			{
				FilePart filePart = new FilePart
				{
					FilePartId = new FilePartId()
				};

				filePart.FilePartId.Addressee = string.Empty;
				filePart.FilePartId.Id = id;
				// A non-numeric index or count makes int.Parse throw. The text dispatcher does not
				// catch it, so the exception leaves ProcessClientCommand.
				filePart.FilePartId.Index = int.Parse(parts[1]);
				filePart.FilePartId.Count = int.Parse(parts[2]);
				UserRepository repository = new UserRepository();

				bool addNew = false;
				using (ISession session = NHibernateHelper.OpenSession())
				{
					IList<FilePart> otherParts = repository.GetFileParts(id, session);

					// проверяем, обрабатываем мы этот файл или его уже перепослали несколько раз
					if (otherParts.All(p => p.FilePartId.Index != filePart.FilePartId.Index))
					{
						if (otherParts.Count >= filePart.FilePartId.Index)
						{
							otherParts.Insert(filePart.FilePartId.Index, filePart);
						}
						else
						{
							otherParts.Add(filePart);
						}

						addNew = true;
					}

					string path = SettingsHelper.GetTmpInDir(ConverterService.Settings.RequestCreateSettings);
					path = Path.Combine(path, login);
					path = Path.Combine(path, parts[0]);

					if (addNew)
					{
						if (!Directory.Exists(path))
						{
							Directory.CreateDirectory(path);
						}

						// Each part is written to "Message.zip.<index>" in the per-upload folder,
						// using the raw index text from the command, and only then recorded in the
						// database.
						string curPath = Path.Combine(path, "Message.zip." + parts[1]);
						using (FileStream stream = File.OpenWrite(curPath))
						{
							byte[] bytes = Convert.FromBase64String(parts[3]);
							stream.Write(bytes, 0, bytes.Length);
						}

						repository.SaveObject(filePart, session);
					}

					// The upload counts as complete only if position i of otherParts holds index i
					// for every i below Count. For Count 3, indices [0,1,2] pass, while [0,2]
					// fails at i=1.
					bool last = true;

					// проверяем, все ли файлы в наличии
					for (int i = 0; i < filePart.FilePartId.Count; i++)
					{
						if (otherParts.Count <= i || otherParts[i].FilePartId.Index != i)
						{
							last = false;
							break;
						}
					}

					if (last)
					{
						// Joining runs on a new thread after the lock is released and after the OK
						// reply is built. Parts 0 to Count-1 are concatenated into Message.zip,
						// the user is loaded, and UserHelper.ProcessZip runs with the collector
						// lock. The FilePart records are then deleted under that lock. Errors
						// while joining or processing are logged, and cleanup still runs.
						ThreadStart starter = delegate
							{
								// склеиваем все в один файл
								string curPath = Path.Combine(path, "Message.zip");
								try
								{
									using (FileStream stream = File.OpenWrite(curPath))
									{
										for (int i = 0; i < filePart.FilePartId.Count; i++)
										{
											using (FileStream partStream = File.OpenRead(curPath + "." + i))
											{
												partStream.CopyTo(stream);
											}
										}
									}
								}
								catch (Exception ex)
								{
									Logger.Error(ex.Message, ex);
								}

								User user;
								using (ISession mysession = NHibernateHelper.OpenSession())
								{
									user = UserHelper.GetUser(login, mysession);
								}

								try
								{
									UserHelper.ProcessZip(curPath, path, user, parts[0], login, ConverterService.Settings, locker);
								}
								catch (Exception ex)
								{
									Logger.Error(ex.Message, ex);
								}

								// Все готово - удаляем части
								lock (locker)
								{
									using (ISession mysession = NHibernateHelper.OpenSession())
									{
										foreach (FilePart part in otherParts)
										{
											repository.DeleteObject(part, mysession);
										}
									}
								}
							};

						new Thread(starter).Start();
					}
				}
			}

			// OK is returned whether the part was new or a repeat.
			return new Command { Type = "OK", Key = command.Key };
		}

		/// <summary>
		/// Обработчик запроса на получение словаря, с данным идентификатором, пользователем
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command GetDataCommand(Command command, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			// The Key serves both as the request id and as the reply key, and Value carries the
			// request URL. A null result from ProcessDataCommand means success and is turned into
			// OK.
			string id = command.Key;
			string gdUrl = command.Value;
			string key = command.Key;

			Command processResult = ProcessDataCommand(context, id, gdUrl, key);
			if (processResult != null)
			{
				return processResult;
			}

			return new Command { Type = "OK", Key = key };
		}

		/// <summary>
		/// Готовит файл для отдачи клиенту
		/// </summary>
		/// <param name="context">Сессия пользователя</param>
		/// <param name="gdId">Идентификатор запроса</param>
		/// <param name="gdUrl">URL запроса</param>
		/// <param name="key">Ключ сообщения</param>
		/// <returns>Ответ на команду</returns>
		private static Command ProcessDataCommand(WebSocketSession context, string gdId, string gdUrl, string key)
		{
			// The login is the ChiefId of this session's collector; a null SessionID selects a
			// fixed default login instead.
			MessageCollector runner = ConverterService.Threads[context.SessionID];
			object locker = runner._lock;

			string login = context.SessionID == null ? "default_user@mail.example" : ConverterService.Threads[context.SessionID].ChiefId;
			string hostname = context.Host;

			string temp = SettingsHelper.GetOutDir(ConverterService.Settings.RequestCreateSettings);
			temp = Path.Combine(temp, login);
			// Each request gets a fresh GUID folder under the user's output directory, so
			// concurrent requests from one user do not overwrite each other's files.
			string outPath = Path.Combine(temp, Guid.NewGuid().ToString());

			return ExtractData(gdId, gdUrl, key, outPath, login, locker, runner, hostname);
		}

		/// <summary>
		/// Готовит файл для отдачи клиенту
		/// </summary>
		/// <param name="gdId">Идентификатор запроса</param>
		/// <param name="gdUrl">URL запроса</param>
		/// <param name="key">Ключ сообщения</param>
		/// <param name="outPath">Папка для сохранения результата</param>
		/// <param name="login">Имя пользователя</param>
		/// <param name="_lock">Синхронизирующий объект</param>
		/// <param name="runner">Алгоритм рассылки данных пользователю</param>
		/// <param name="hostName">Адрес сервера</param>
		/// <returns>Ответ на команду</returns>
		public static Command ExtractData(
			string gdId,
			string gdUrl,
			string key,
			string outPath,
			string login,
			object _lock,
			MessageCollector runner,
			string hostName)
		{
			if (!Directory.Exists(outPath))
			{
				Directory.CreateDirectory(outPath);
			}

			string name = string.Empty;
			string dicName = string.Empty;
			string idEv = string.Empty;

			if (gdId.StartsWith("Download@Dictionaries@"))
			{
				dicName = gdId.Substring("Download@Dictionaries@".Length);
			}
			else if (gdId.StartsWith("Download@Event@") && string.IsNullOrEmpty(gdUrl))
			{
				idEv = gdId.Substring("Download@Event@".Length);
				int index = idEv.IndexOf('@');
				if (index > 0)
				{
					idEv = idEv.Substring(0, index);
				}
			}

			MobileChiefSettings settings = ConverterService.Settings;
			FileResult res = FileResult.Success;
			float priority = 0.0f;

			using (ISession session = NHibernateHelper.OpenSession())
			{
				UserRepository repository = new UserRepository();

				// Удаляем запись о запросе из кеша сообщений
				IEnumerable<FilePart> parts = repository.GetFilePartsBySourceId(gdId, login, session);

				List<string> paths = new List<string>();
				foreach (FilePart part in parts)
				{
					// All parts of one produced file share the same Path (SaveFileParts sets it
					// that way), so paths are de-duplicated before the files are deleted.
					if (!paths.Contains(part.Path))
					{
						paths.Add(part.Path);
					}

					// Удаление команды вместе с записью о частях в случае, если мы в состоянии отменить отдачу запроса по идентификатору
					lock (_lock)
					{
						IEnumerable<SocketMessage> messages = repository.GetMessageByFilePartId(part.FilePartId.Id, session);
						if (messages != null)
						{
							foreach (SocketMessage message in messages)
							{
								repository.RemoveMessage(message, session);
								if (runner != null)
								{
									if (runner.Messages.ContainsKey(message.Id.ToString()))
									{
										runner.Messages[message.Id.ToString()].Processed = true;
									}
								}
							}
						}

						repository.DeleteObject(part, session);
					}
				}

				try
				{
					// The old result files are deleted, along with their folder once it is empty.
					// A failure here is logged and does not stop the new request.
					foreach (string p in paths)
					{
						// Удаляем файл запроса данных
						FileInfo fileInfo = new FileInfo(p);
						if (File.Exists(p))
						{
							File.Delete(p);
						}

						// Удаляем папку, если она пуста
						string direct = fileInfo.DirectoryName;
						if (!string.IsNullOrEmpty(direct) && Directory.Exists(direct) && Directory.GetFiles(direct).Length == 0)
						{
							Directory.Delete(direct);
						}
					}
				}
				catch (Exception ex)
				{
					Logger.Error(ex.Message, ex);
				}

				User user = UserHelper.GetUser(login, session);

				// Обработка выгрузки словарей
				if (!string.IsNullOrEmpty(dicName))
				{
					// The dictionary file name is checked against outPath before writing, so a
					// name containing path segments that leave the folder is refused. Dictionary
					// downloads get priority 1.2.
					if (!IsInsideFolder(outPath, Path.Combine(outPath, dicName + ".XML")))
					{
						return new Command { Type = "ERROR", Key = key, Value = "WRONG REQUEST FORMAT" };
					}

					name = SaveDictionaryToFile(dicName, session, outPath, user);
					priority = 1.2f;
				}
				else if (!string.IsNullOrEmpty(idEv))
				{
					string linkName = string.Empty;
					// The file name is the text after the last '@' of the request id.
					// FileUtils.GetFile reports a result and a source path. On success the file is
					// copied into outPath, overwriting any existing one; if nothing is copied,
					// SaveFileParts finds no file and queues nothing.
					name = gdId.Substring(gdId.LastIndexOf('@') + 1);
					if (!IsInsideFolder(outPath, Path.Combine(outPath, name)))
					{
						return new Command { Type = "ERROR", Key = key, Value = "WRONG REQUEST FORMAT" };
					}

					res = FileUtils.GetFile(idEv, name, user, login, session, settings, hostName, out linkName);
					if (res == FileResult.Success && !string.IsNullOrEmpty(linkName))
						File.Copy(linkName, Path.Combine(outPath, name), true);
				}
				else
				{
					if (string.IsNullOrEmpty(gdUrl))
					{
						return new Command
						{
							Type = "ERROR",
							Key = key,
							Value = "WRONG REQUEST FORMAT"
						};
					}

					// The URL is split into a method name before '?' and a query. Query pairs
					// split on '&' and '=', and pairs without exactly one '=' are skipped; values
					// are not URL-decoded here. "GetFile?key=7&filename=a.pdf" gives method
					// "GetFile", key "7" and filename "a.pdf". A URL that starts with '?' is
					// treated entirely as the method name.
					string urlPart = gdUrl;
					int index = urlPart.IndexOf('?');
					NameValueCollection col = new NameValueCollection();
					string query = string.Empty;
					string link = string.Empty;

					if (index > 0)
					{
						query = urlPart.Substring(index + 1);
						Logger.Debug("Query: " + query);
						urlPart = urlPart.Substring(0, index);
					}

					if (!string.IsNullOrEmpty(query))
					{
						string[] queryParts = query.Split('&');
						foreach (string part in queryParts)
						{
							string[] pair = part.Split('=');
							if (pair.Length == 2)
							{
								col.Add(pair[0], pair[1]);
							}
						}
					}

					UserPhoto photo = null;

					// Without a priority parameter the priority is 0.7. A value that does not
					// parse under InvariantCulture throws.
					priority = col["priority"] == null
									  ? 0.7f
					            	  : float.Parse(col["priority"], CultureInfo.InvariantCulture.NumberFormat);

					// Some branches write their result file directly (dictionaries, message list,
					// news, meetings). Others only set res and a source link for the copy below,
					// and GetUserPhoto loads a photo that is written below.
					switch (urlPart)
					{
						case "GetDictionary":
							dicName = col["name"];
							if (!IsInsideFolder(outPath, Path.Combine(outPath, dicName + ".XML")))
							{
								return new Command { Type = "ERROR", Key = key, Value = "WRONG REQUEST FORMAT" };
							}

							name = SaveDictionaryToFile(dicName, session, outPath, user);
							break;

						case "GetAttachment":
							res = FileUtils.GetAttachment(col["key"], col["filename"], hostName, user, login, session, settings, out link);
							// A missing filename falls back to a fixed default name for each
							// request kind.
							name = col["filename"] ?? "attachment.dat";
							break;

						case "GetFile":
							// A docId parameter switches GetFile to the lookup by document id.
							res = col["docId"] == null
									  ? FileUtils.GetFile(col["key"], col["filename"], user, login, session, settings, hostName, out link)
								      : FileUtils.GetFileByDocId(col["docId"], col["filename"], login, user, session, settings, hostName, out link);
							name = col["filename"] ?? "file.dat";
							break;

						case "GetFileByDocId":
							res = FileUtils.GetFileByDocId(col["docId"], col["filename"], login, user, session, settings, hostName, out link);
							name = col["filename"] ?? "docfile.dat";
							break;

						case "GetUserPhoto":
							// A missing id is treated as 0. The id is looked up as a department
							// user first and then as a worker.
							User u = repository.GetUserByDepartmentId(col["id"] == null ? 0 : int.Parse(col["id"]), session) ??
							           repository.GetWorkerById(col["id"] == null ? 0 : int.Parse(col["id"]), session);

							photo = repository.GetUserPhoto(u, session);

							break;

						case "GetMessageListV11":
							Messages messages = FileUtils.GetMessages(user, login, ConverterService.Settings, (CompilerResults)ConverterService.CompilerResults, session);
							name = "Messages.xml";
							// A null result still creates an empty file, so SaveFileParts queues a
							// single zero-length part and the client still receives a reply file.
							if (messages == null)
							{
								using (File.OpenWrite(Path.Combine(outPath, name)))
								{
								}
							}
							else
							{
								Serializer.SerializeToFile(messages, Path.Combine(outPath, name));
							}

							break;

						case "GetNews":
						case "GetInfoRecords":
							DateTime? regDateFrom = null;
							DateTime? regDateTo = null;

							// Dates are parsed with the current culture. ToLocalTime treats a
							// value without a time zone as UTC and converts it. The second
							// ToLocalTime in ExtendedInfo leaves these values unchanged, because
							// they are already marked Local.
							if (col.AllKeys.Contains("startDate"))
							{
								Logger.Debug("startDate: " + col["startDate"]);
								DateTime d = DateTime.Parse(col["startDate"]);
								regDateFrom = d.ToLocalTime();
							}

							if (col.AllKeys.Contains("endDate"))
							{
								Logger.Debug("endDate: " + col["endDate"]);
								DateTime d = DateTime.Parse(col["endDate"]);
								regDateTo = d.ToLocalTime();
							}


							// Every news or report request is recorded in the protocol, with
							// action text that depends on the method and the date range that was
							// used.
							repository.SaveObject(
								new ProtocolRecord
								{
									Action = "Получение списка " + (urlPart == "GetNews" ? "новостей" : "отчетов"),
									Type = ProtocolType.Common,
									Address = hostName,
									ExtendedInfo = "startDate: " + (regDateFrom.HasValue ? regDateFrom.Value.ToLocalTime().ToString() : string.Empty) + "; endDate: " + (regDateTo.HasValue ? regDateTo.Value.ToLocalTime().ToString() : string.Empty),
									Commiter = user
								},
								session);

							List<News> list =
								repository.GetNewsForUser(
										repository.GetUserById(user.User_Id, session), 
										regDateFrom, 
										regDateTo, 
										session, 
										urlPart == "GetNews" ? NewsTypes.News : NewsTypes.Notification)
								  .ToList();

							name = "news.xml";

							Serializer.SerializeToFile(list, Path.Combine(outPath, name));
							break;

						case "GetMeetings":
							// A missing bound becomes MinValue or MaxValue, which leaves that end
							// of the range open; unlike the news branch, no local-time conversion
							// is applied.
							DateTime? regDateFromM = col.AllKeys.Contains("startDate") ? DateTime.Parse(col["startDate"]) : DateTime.MinValue;
							DateTime? regDateToM = col.AllKeys.Contains("endDate") ? DateTime.Parse(col["endDate"]) : DateTime.MaxValue;

							repository.SaveObject(
								new ProtocolRecord
								{
									Action = "Получение списка мероприятий",
									Type = ProtocolType.Common,
									Address = hostName,
									Commiter = user
								},
								session);

							List<Meeting> meetings =
								repository.GetUserMeetings(repository.GetUserById(user.User_Id, session), regDateFromM, regDateToM, session).ToList();

							name = "meetings.xml";

							Serializer.SerializeToFile(meetings, Path.Combine(outPath, name));
							break;

						default:
							// An unknown method returns an error only after the earlier transfer
							// for this id has already been cancelled.
							return new Command
							{
								Type = "ERROR",
								Key = key,
								Value = "URL Not Supported"
							};
					}

					if (res == FileResult.Success && !string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(link))
					{
						// The target name can come from the client's filename parameter, so it is
						// checked against outPath before the linked file is copied.
						if (!IsInsideFolder(outPath, Path.Combine(outPath, name)))
						{
							return new Command { Type = "ERROR", Key = key, Value = "WRONG REQUEST FORMAT" };
						}

						using (FileStream stream = File.OpenRead(link))
						{
							using (FileStream fStream = File.OpenWrite(Path.Combine(outPath, name)))
							{
								stream.CopyTo(fStream);
							}
						}
					}
					else if (photo != null)
					{
						// The photo is written only when the copy branch did not run, and always
						// under the name "photo.jpg".
						name = "photo.jpg";
						using (FileStream stream = File.OpenWrite(Path.Combine(outPath, name)))
						{
							stream.Write(photo.Image, 0, photo.Image.Length);
						}
					}

					if (res != FileResult.Success)
					{
						// Forbidden, NotFound and Gone are mapped to error replies. Any other
						// result that is not Success falls through to SaveFileParts.
						switch (res)
						{
							case FileResult.Forbidden:
								return new Command
								{
									Type = "ERROR",
									Key = key,
									Value = "FORBIDDEN"
								};
							case FileResult.NotFound:
								return new Command
								{
									Type = "ERROR",
									Key = key,
									Value = "NOT FOUND"
								};
							case FileResult.Gone:
								return new Command
								{
									Type = "ERROR",
									Key = key,
									Value = "GONE"
								};
						}
					}
				}

				// Every path that gets here queues the produced file and returns null, which the
				// callers turn into OK.
				SaveFileParts(gdId, priority, outPath, name, login, session, runner);
			}

			return null;
		}

		/// <summary>
		/// Проверяет доставку данных пользователю
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command CheckDataCommand(Command command, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			// The Key serves as both the source id and the reply key.
			MessageCollector runner = ConverterService.Threads[context.SessionID];
			string login = context.SessionID == null ? "default_user@mail.example" : runner.ChiefId;
			string sourceId = command.Key;

			return CheckTransfer(sourceId, login, runner, sourceId);
		}

		/// <summary>
		/// Записывает части запроса в базу данных
		/// </summary>
		/// <param name="id">Идентификатор запроса</param>
		/// <param name="prority">Приоритет загрузки</param>
		/// <param name="outPath">Папка пользователя</param>
		/// <param name="filename">Имя ответного файла</param>
		/// <param name="addressee">Адрес получателя</param>
		/// <param name="session">Сессия работы с БД</param>
		/// <param name="runner">Алгоритм рассылки данных</param>
		private static void SaveFileParts(
			string id,
			float prority,
			string outPath,
			string filename,
			string addressee,
			ISession session,
			MessageCollector runner)
		{
			// If no file was produced at this path, no parts or messages are queued.
			string fullPath = Path.Combine(outPath, filename);
			if (File.Exists(fullPath))
			{
				FileInfo info = new FileInfo(fullPath);
				List<FilePart> parts = new List<FilePart>();
				List<SocketMessage> notifications = new List<SocketMessage>();
				// count is the ceiling of length/51200. For 120000 bytes: 120000/51200 = 2, and
				// 2*51200 = 102400 < 120000, so count becomes 3. A zero-length file gives count 0
				// and is handled below as a single part.
				int count = (int)info.Length / 51200;
				if (51200 * count < info.Length)
				{
					count++;
				}

				if (count == 0)
				{
					// An empty file still becomes one part with Count 1 and Length 0, so the
					// client is told about it.
					FilePart part = new FilePart
					{
						FilePartId = new FilePartId
						{
							Addressee = addressee,
							Count = 1,
							Index = 0,
							Id = Guid.NewGuid().ToString()
						},
						Path = fullPath,
						SourceId = id,
						Length = 0,
						Priority = prority
					};

					parts.Add(part);

					notifications.Add(new SocketMessage
					{
						Count = 1,
						Priority = part.Priority,
						Type = "SD",
						FilePart = part,
						Receiver = part.FilePartId.Addressee
					});
				}
				else
				{
					for (int i = 0; i < count; i++)
					{
						// Every part gets its own GUID id but shares Path, SourceId, the total
						// file Length and the priority. One "SD" message addressed to the
						// addressee is queued for each part.
						FilePart part = new FilePart
						{
							FilePartId = new FilePartId
							{
								Addressee = addressee,
								Count = count,
								Index = i,
								Id = Guid.NewGuid().ToString()
							},
							Path = fullPath,
							SourceId = id,
							Length = info.Length,
							Priority = prority
						};

						parts.Add(part);

						notifications.Add(new SocketMessage
						{
							Count = count,
							Priority = part.Priority,
							Type = "SD",
							FilePart = part,
							Receiver = part.FilePartId.Addressee
						});
					}
				}

				UserRepository repository = new UserRepository();
				// Nothing is stored when no collector is available. Under its lock, every
				// in-memory message not yet received is dropped, not only those belonging to this
				// file. Parts and notifications are then saved in the caller's session, outside
				// the lock.
				if (runner != null && runner._lock != null)
				{
					lock (runner._lock)
					{
						// Удаляем все отправленные ранее файлы данного
						List<string> removed = runner.Messages.Where(m => !m.Value.Received).Select(m => { return m.Key; }).ToList();

						foreach (string rem in removed)
						{
							runner.Messages.Remove(rem);
						}
					}

					// записываем инфу об отданном запросе в базу, откуда его кинем, как будет возможность
					foreach (FilePart p in parts)
					{
						repository.SaveObject(p, session);
					}

					// записываем уведомления об обработке пакетов запроса в базу данных, в очередь
					foreach (SocketMessage message in notifications)
					{
						repository.SaveObject(message, session);
					}
				}
			}
		}

		/// <summary>
		/// Сохраняет словарь в выходную папку данных
		/// </summary>
		/// <param name="dicName">Имя словаря</param>
		/// <param name="session">Сессия работы с базой данных</param>
		/// <param name="outPath">Выходная папка данных</param>
		/// <param name="user">Профиль пользователя</param>
		/// <returns>Имя выходного файла с данными</returns>
		private static string SaveDictionaryToFile(string dicName, ISession session, string outPath, User user)
		{
			string fileName;
			// USERS and FOLDERS use dedicated exports, FOLDERS being scoped to the user; any other
			// name is loaded generically. A null result leaves an empty file, and the returned
			// name is the file that SaveFileParts looks for.
			switch (dicName)
			{
				case "USERS":
					Users users = FileUtils.GetUsers(session);
					fileName = "Users.XML";
					if (users == null)
					{
						using (File.OpenWrite(Path.Combine(outPath, fileName)))
						{
						}
					}
					else
					{
						Serializer.SerializeToFile(users, Path.Combine(outPath, fileName));
					}

					break;
				case "FOLDERS":
					Folders folders = FileUtils.GetFolders(user, session);
					fileName = "Folders.XML";
					if (folders == null)
					{
						using (File.OpenWrite(Path.Combine(outPath, fileName)))
						{
						}
					}
					else
					{
						Serializer.SerializeToFile(folders, Path.Combine(outPath, fileName));
					}

					break;

				default:
					Dictionary complicated = Utils.GetDictionaryFromDatabase(dicName, new UserRepository(), session, user);
					fileName = dicName + ".XML";
					if (complicated == null)
					{
						using (File.OpenWrite(Path.Combine(outPath, fileName)))
						{
						}
					}
					else
					{
						Serializer.SerializeToFile(complicated, Path.Combine(outPath, fileName));
					}

					break;
			}

			return fileName;
		}

		/// <summary>
		/// Определяет отправителя по коннекту
		/// </summary>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Имя отправителя</returns>
		private static string GetSender(WebSocketSession context)
		{
			string sender = string.Empty;

			// FirstOrDefault on a dictionary with no match returns a default pair whose Value is
			// null. A session without a collector is named "SERVER" if it is in Servers; otherwise
			// the sender is empty.
			KeyValuePair<string, MessageCollector> runner = ConverterService.Threads.FirstOrDefault(p => p.Key.Equals(context.SessionID));

			if (runner.Value == null)
			{
				if (ConverterService.Servers.ContainsKey(context.SessionID))
				{
					sender = "SERVER";
				}
			}
			else
			{
				sender = runner.Value.ChiefId;
			}

			return sender;
		}

		/// <summary>
		/// Проверяет коннект на наличие в списке
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command CheckConnection(Command command, WebSocketSession context)
		{
			// A session with a null SessionID is let through without any registry check.
			if (context.SessionID == null)
			{
				return null;
			}

			if (!ConverterService.Threads.ContainsKey(context.SessionID) && !ConverterService.Servers.ContainsKey(context.SessionID))
			{
				return new Command { Type = "ERROR", Key = command.Key, Value = "Unknown endpoint address" };
			}

			return null;
		}

		/// <summary>
		/// Проверяет, что путь находится внутри указанной папки
		/// </summary>
		/// <param name="baseDir">Базовая папка</param>
		/// <param name="path">Проверяемый путь</param>
		/// <returns>true, если путь лежит внутри базовой папки</returns>
		private static bool IsInsideFolder(string baseDir, string path)
		{
			// The base folder is normalized to end with exactly one separator, so "/tmp/u" becomes
			// "/tmp/u/". That way "/tmp/u2/x" does not match by prefix, and the base folder itself
			// is rejected too. An empty base means the current directory, and the comparison
			// ignores case.
			string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(path);
			return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Обработчик ответа на команду статуса подключения конкретного пользователя
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command StatusCommand(Command command, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			// This reply only confirms that the session is registered.
			return new Command { Type = "OK", Key = command.Key };
		}

		/// <summary>
		/// Проверяет коннекты робокопов
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command ServerLoginCommand(Command command, WebSocketSession context)
		{
			// Временное открытие доступа всем без проверки
			string login = command.Value;
			// An empty value gets OK without any registration.
			if (string.IsNullOrEmpty(login))
			{
				return new Command { Key = command.Key, Type = "OK" };
			}

			// The value is split on every colon and only the first two fields are used, so
			// "name:pa:ss" gives the password "pa".
			string[] data = login.Split(':');
			login = data[0];
			string password = string.Empty;
			if (data.Length > 1)
			{
				password = data[1];
			}

			// The credentials are compared with the configured login and password. The lock makes
			// the check and the add into Servers one step. The reply is OK whether the login
			// passed or not, so the outcome shows only in later server commands.
			bool passed = login == ConverterService.Settings.DeloLogin && password == ConverterService.Settings.DeloPassword;
			lock (ConverterService.Lock)
			{
				// Если подключение не с машины сервера, сохраняем, чтобы обрабатывать все команды
				if (passed && !ConverterService.Servers.ContainsKey(context.SessionID))
				{
					ConverterService.Servers.Add(context.SessionID, DateTime.Now);
				}
			}

			return new Command { Key = command.Key, Type = "OK" };
		}

		/// <summary>
		/// Обработчик запроса статуса потока
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command ServerStatusCommand(Command command, WebSocketSession context)
		{
			// A session that is not a server gets a bare OK. For a server, the Key names the
			// worker whose status is reported, and unknown keys report "true".
			if (!ConverterService.Servers.ContainsKey(context.SessionID))
			{
				return new Command { Key = command.Key, Type = "OK" };
			}
			
			switch (command.Key)
			{
				case "FLCLNR":
					return new Command { Key = command.Key, Type = command.Type, Value = ConverterService.CheckFileCleanerStatus().ToString() };

				case "CONVCLNT":
					return new Command { Key = command.Key, Type = command.Type, Value = ConverterService.CheckConversionClentStatus().ToString() };

                case "PCONVCLNT":
			        return new Command { Key = command.Key, Type = command.Type, Value = ConverterService.CheckPriorityConversionClentStatus().ToString() };

				case "MLSND":
					return new Command { Key = command.Key, Type = command.Type, Value = ConverterService.CheckMailSenderStatus().ToString() };

                case "PMLSND":
			        return new Command { Key = command.Key, Type = command.Type, Value = ConverterService.CheckPriorityMailSenderStatus().ToString() };

				case "MLRCV":
					return new Command { Key = command.Key, Type = command.Type, Value = ConverterService.CheckMailReceiverStatus().ToString() };

				case "CLSNDR":
					return new Command { Key = command.Key, Type = command.Type, Value = ConverterService.CheckCollisionSenderStatus().ToString() };

				default:
					return new Command { Type = command.Type, Key = command.Key, Value = "true" };
			}
		}

		/// <summary>
		/// Обработчик запроса на остановку потока
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command ServerStopCommand(Command command, WebSocketSession context)
		{
			// For a session that is not a server, the same echo reply is returned without stopping
			// anything. Keys that are not listed are ignored.
			if (!ConverterService.Servers.ContainsKey(context.SessionID))
			{
				return new Command { Key = command.Key, Type = command.Type };
			}

			switch (command.Key)
			{
				case "FLCLNR":
					ConverterService.StopFileCleaner();
					break;

				case "CONVCLNT":
					ConverterService.StopConversionClient();
					break;

                case "PCONVCLNT":
			        ConverterService.StopPriorityConversionClient();
                    break;

				case "MLSND":
					ConverterService.StopMailSender();
					break;

                case "PMLSND":
			        ConverterService.StopPriorityMailSender();
                    break;

				case "MLRCV":
					ConverterService.StopMailReceiver();
					break;

				case "CLSNDR":
					ConverterService.StopCollisionSender();
					break;
			}

			return new Command { Key = command.Key, Type = command.Type };
		}

		/// <summary>
		/// Обработчик запроса на запуск потока
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command ServerStartCommand(Command command, WebSocketSession context)
		{
			// Like ServerStopCommand, only a server session triggers any action. The key "UPDST"
			// reloads the settings instead of starting a worker.
			if (!ConverterService.Servers.ContainsKey(context.SessionID))
			{
				return new Command { Key = command.Key, Type = command.Type };
			}

			switch (command.Key)
			{
				case "FLCLNR":
					ConverterService.StartFileCleaner();
					break;

				case "CONVCLNT":
					ConverterService.StartConversionClient();
					break;

                case "PCONVCLNT":
			        ConverterService.StartPriorityConversionClient();
                    break;

				case "MLSND":
					ConverterService.StartMailSender();
					break;

                case "PMLSND":
			        ConverterService.StartPriorityMailSender();
			        break;

				case "MLRCV":
					ConverterService.StartMailReceiver();
					break;

				case "CLSNDR":
					ConverterService.StartCollisionSender();
					break;

                case "UPDST":
			        ConverterService.UpdateSettings();
                    break;
			}

			return new Command { Key = command.Key, Type = command.Type };
		}

		/// <summary>
		/// Обработчик запроса на отправку бинарного файла пользователю
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="bytes">Бинарные данные</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command SendDataCommandWithData(Command command, byte[] bytes, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			MessageCollector runner = ConverterService.Threads[context.SessionID];
			string login = runner.ChiefId;
			object locker = runner._lock;

			// The Key carries URL-style parameters tid, part and parts, and the payload is the raw
			// part. ExtractParameters has already decoded the values once, and tid is decoded
			// again: "%252F" becomes "%2F" and then "/". That is why the folder check runs after
			// the second decode.
			Dictionary<string, string> parameters = ExtractParameters(command.Key);

			if (!parameters.ContainsKey("tid") || !parameters.ContainsKey("part") || !parameters.ContainsKey("parts"))
			{
				return new Command { Key = command.Key, Type = "ERROR", Value = "Requred parameter missing" };
			}

			string id = HttpUtility.UrlDecode(parameters["tid"]);
			if (string.IsNullOrEmpty(id))
			{
				return new Command { Type = "ERROR", Key = command.Key, Value = "Unexpected message format" };
			}

			string userTmpDir = Path.Combine(SettingsHelper.GetTmpInDir(ConverterService.Settings.RequestCreateSettings), login);
			if (!IsInsideFolder(userTmpDir, Path.Combine(userTmpDir, id)))
			{
				return new Command { Type = "ERROR", Key = command.Key, Value = "Unexpected message format" };
			}

			// As in the text variant, every handler of the same upload id locks on one shared
			// interned string.
			lock (string.Intern(id))
			{
				FilePart filePart = new FilePart
				{
					FilePartId = new FilePartId()
				};

				string parts = parameters["parts"];
				string part = parameters["part"];

				filePart.FilePartId.Addressee = string.Empty;
				filePart.FilePartId.Id = id;
				filePart.FilePartId.Index = int.Parse(part);
				filePart.FilePartId.Count = int.Parse(parts);
				UserRepository repository = new UserRepository();

				bool addNew = false;
				using (ISession session = NHibernateHelper.OpenSession())
				{
					IList<FilePart> otherParts = repository.GetFileParts(id, session);

					// проверяем, обрабатываем мы этот файл или его уже перепослали несколько раз
					if (otherParts.All(p => p.FilePartId.Index != filePart.FilePartId.Index))
					{
						if (otherParts.Count >= filePart.FilePartId.Index)
						{
							otherParts.Insert(filePart.FilePartId.Index, filePart);
						}
						else
						{
							otherParts.Add(filePart);
						}

						addNew = true;
					}

					string path = SettingsHelper.GetTmpInDir(ConverterService.Settings.RequestCreateSettings);
					path = Path.Combine(path, login);
					path = Path.Combine(path, id);

					if (addNew)
					{
						if (!Directory.Exists(path))
						{
							Directory.CreateDirectory(path);
						}

						string curPath = Path.Combine(path, "Message.zip." + part);
						// Any existing part file is deleted and then recreated, so a re-sent part
						// fully replaces the old bytes.
						if (File.Exists(curPath))
						{
							File.Delete(curPath);
						}

						using (FileStream stream = File.Create(curPath))
						{
							stream.Write(bytes, 0, bytes.Length);
						}

						repository.SaveObject(filePart, session);
					}

					bool last = true;

					// проверяем, все ли файлы в наличии
					for (int i = 0; i < filePart.FilePartId.Count; i++)
					{
						if (otherParts.Count <= i || otherParts[i].FilePartId.Index != i)
						{
							last = false;
							break;
						}
					}

					if (last)
					{
						ThreadStart starter = delegate
							{
								// склеиваем все в один файл
								string curPath = Path.Combine(path, "Message.zip");
								// If Message.zip already exists in the folder, the thread exits
								// without processing or cleanup, so a completed upload is
								// processed once per folder.
								if (File.Exists(curPath))
								{
									return;
								}

								try
								{
									using (FileStream stream = File.Create(curPath))
									{
										for (int i = 0; i < filePart.FilePartId.Count; i++)
										{
											// Missing part files are skipped, so the joined file
											// then contains only the parts that exist.
											if (File.Exists(curPath + "." + i))
											{
												using (FileStream partStream = File.OpenRead(curPath + "." + i))
												{
													partStream.CopyTo(stream);
												}
											}
										}
									}
								}
								catch (Exception ex)
								{
									Logger.Error(ex.Message, ex);
								}

								User user;
								using (ISession mysession = NHibernateHelper.OpenSession())
								{
									user = UserHelper.GetUser(login, mysession);
								}

								try
								{
									UserHelper.ProcessZip(curPath, path, user, id, login, ConverterService.Settings, locker);
								}
								catch (Exception ex)
								{
									Logger.Error(ex.Message, ex);
								}

								// Все готово - удаляем части
								lock (locker)
								{
									using (ISession mysession = NHibernateHelper.OpenSession())
									{
										foreach (FilePart tmpPart in otherParts)
										{
											repository.DeleteObject(tmpPart, mysession);
										}
									}
								}
							};

						new Thread(starter).Start();
					}
				}
			}

			return new Command { Type = "OK", Key = command.Key };
		}

		/// <summary>
		/// Извлекает параметры определенные, как разделенные через символ &amp;
		/// </summary>
		/// <param name="source">Строка-источник для извлечения параметров</param>
		/// <returns>Список имен и значений параметров</returns>
		public static Dictionary<string, string> ExtractParameters(string source)
		{
			// The source is split on '&' and then on '='. Pairs that do not have exactly one '='
			// are dropped, values are URL-decoded and keys are not. "tid=x&part=0&parts=2" gives
			// three entries, while "a=b=c" is ignored. A repeated key makes Dictionary.Add throw.
			string[] parts = source.Split('&');

			Dictionary<string, string> result = new Dictionary<string, string>();

			foreach (string post in parts)
			{
				string[] item = post.Split('=');

				if (item.Length == 2)
				{
					result.Add(item[0], HttpUtility.UrlDecode(item[1]));
				}
			}

			return result;
		}

		/// <summary>
		/// Обработчик запроса на получение с бинарными данными
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="bytes">Бинарные данные</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command GetDataCommandWithData(Command command, byte[] bytes, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			Dictionary<string, string> parameters = ExtractParameters(command.Key);
			// A missing "request" or "id" makes the indexer throw, and the binary dispatcher turns
			// that into an "Unexpected error" reply. The "id" value becomes the request id and the
			// decoded "request" value the URL; the local named gdId holds the URL, not the id.
			string urlPart = parameters["request"];
			string url = HttpUtility.UrlDecode(urlPart);
			string id = parameters["id"];
			string gdId = url;
			string key = command.Key;

			Logger.Debug("gdUrl: " + gdId);

			Command processResult = ProcessDataCommand(context, id, gdId, key);
			if (processResult != null)
			{
				return processResult;
			}

			return new Command { Type = "OK", Key = command.Key };
		}

		/// <summary>
		/// Обработчик запроса на проверку состояния отдачи данного бинарного файла
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="bytes">Бинарные данные</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command CheckDataCommandWithData(Command command, byte[] bytes, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			MessageCollector runner = ConverterService.Threads[context.SessionID];
			string login = context.SessionID == null ? "default_user@mail.example" : runner.ChiefId;

			Dictionary<string, string> parameters = ExtractParameters(command.Key);
			if (!parameters.ContainsKey("id"))
			{
				return new Command { Type = "ERROR", Key = command.Key, Value = "Expected parameter missing" };
			}

			// The "id" parameter names the transfer to reset, and the whole Key is used as the
			// reply key.
			string sourceId = parameters["id"];
			return CheckTransfer(sourceId, login, runner, command.Key);
		}

		/// <summary>
		/// Обработчик уведомления о получении привязки бинарного файла
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="bytes">Бинарные данные</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command BinaryLoadedCommand(Command command, byte[] bytes, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			MessageCollector runner = ConverterService.Threads[context.SessionID];
			string login = context.SessionID == null ? "default_user@mail.example" : runner.ChiefId;

			Dictionary<string, string> parameters = ExtractParameters(command.Key);
			if (!parameters.ContainsKey("id"))
			{
				return new Command { Type = "ERROR", Key = command.Key, Value = "Expected parameter missing" };
			}

			string id = parameters["id"];
			// The id is a comma-separated list of parcel ids. Each parcel found for this login is
			// raised to Loaded only if its state is lower, so its state never moves backwards.
			// Unknown ids are skipped.
			string[] ids = id.Split(',');
			ParcelRepository repository = new ParcelRepository();
			using (ISession session = NHibernateHelper.OpenSession())
			{
				foreach (string i in ids)
				{
					Parcel parcel = repository.GetParcel(i, login, session);
					if (parcel != null && parcel.State < ParcelState.Loaded)
					{
						parcel.State = ParcelState.Loaded;
						repository.SaveParcel(parcel, session);
					}
				}
			}

			return new Command { Type = "OK", Key = command.Key };
		}

		/// <summary>
		/// Обработчик передачи бинарного пакетата с сообщением
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="bytes">Бинарные данные</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command BinaryMailCommand(Command command, byte[] bytes, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			MessageCollector runner = ConverterService.Threads[context.SessionID];
			string login = context.SessionID == null ? "default_user@mail.example" : runner.ChiefId;

			Dictionary<string, string> parameters = ExtractParameters(command.Key);
			if (!parameters.ContainsKey("id"))
			{
				return new Command { Type = "ERROR", Key = command.Key, Value = "Expected parameter missing" };
			}

			// A missing "subject" makes the indexer throw, which the dispatcher reports as an
			// error. The subject is parsed to decide whether this is a load confirmation or a
			// message to store.
			string subject = parameters["subject"];
			string id = parameters["id"];
			MessageParser parser = new MessageParser(subject, string.Empty);
			
			// Письмо - подтверждение успешной загрузки
			if (parser.MessageType == MessageParser.MsgType.Loaded)
			{
				// For a confirmation, the parcel named by the parsed key is raised to
				// MessageLoaded if its state is lower and flagged Loaded; then OK is returned.
				using (ISession session = NHibernateHelper.OpenSession())
				{
					ParcelRepository repository = new ParcelRepository();
					Parcel parcel = repository.GetParcel(parser.GetKeyString(), login, session);
					if (parcel != null)
					{
						if (parcel.State < ParcelState.MessageLoaded)
						{
							parcel.State = ParcelState.MessageLoaded;
						}

						parcel.Loaded = true;
						repository.SaveParcel(parcel, session);
					}
				}

				return new Command { Key = command.Key, Type = "OK" };
			}

			string outPath = SettingsHelper.GetTmpInDir(ConverterService.Settings.RequestCreateSettings);
			outPath = Path.Combine(outPath, login);
			// The id becomes a folder name under the user's temp folder, so it is checked against
			// that folder before use.
			if (!IsInsideFolder(outPath, Path.Combine(outPath, id)))
			{
				return new Command { Type = "ERROR", Key = command.Key, Value = "Unexpected message format" };
			}

			outPath = Path.Combine(outPath, id);

			if (!Directory.Exists(outPath))
			{
				Directory.CreateDirectory(outPath);
			}

			string headerPath = Path.Combine(outPath, ".headers");

			// The header file is deleted and recreated, so it holds only this subject.
			if (File.Exists(headerPath))
			{
				File.Delete(headerPath);
			}

			using (FileStream headerStream = File.Create(headerPath))
			{
				using (StreamWriter writer = new StreamWriter(headerStream))
				{
					writer.Write(subject);
				}
			}

			User user;
			using (ISession session = NHibernateHelper.OpenSession())
			{
				user = UserHelper.GetUser(login, session);
			}

			try
			{
				// Unlike the upload handlers, ProcessZip runs synchronously here, using the header
				// file and the collector lock; its errors are logged and the reply is still OK.
				UserHelper.ProcessZip(headerPath, outPath, user, id, login, ConverterService.Settings, runner._lock);
			}
			catch (Exception ex)
			{
				Logger.Error(ex.Message, ex);
			}

			return new Command { Type = "OK", Key = command.Key };
		}

		/// <summary>
		/// Обработчик запроса на подключение с бинарным наполнением
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="bytes">Бинарные данные</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command BinaryConnectCommand(Command command, byte[] bytes, WebSocketSession context)
		{
			string key = command.Key;
			string login = string.Empty;
			string password = string.Empty;

			// The Key carries "user" and "password" parameters. The whole parameter set is passed
			// to Connect, so the user lookup receives the other parameters too and the collector
			// gets its binary flag set to true.
			Dictionary<string, string> parameters = ExtractParameters(command.Key);

			if (parameters.ContainsKey("user"))
			{
				login = parameters["user"];
			}

			if (parameters.ContainsKey("password"))
			{
				password = parameters["password"];
			}

			Command result = Connect(context, key, login, password, parameters);

			return result;
		}

		/// <summary>
		/// Обработчик подтверждения получения сообщения пользователем
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="bytes">Бинарные данные</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command BinaryOkCommand(Command command, byte[] bytes, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			MessageCollector runner = ConverterService.Threads[context.SessionID];
			if (runner != null)
			{
				bool flag = false;

				try
				{
					Monitor.Enter(runner._lock, ref flag);

					// The in-memory lookup uses the whole Key. A GEO match goes to the text geo
					// handler, which reads coordinates from command.Value; any other match is
					// flagged Processed and Confirmed.
					Command foundCommand = runner.Messages.Select(m => { return m; }).Where(m => m.Key == command.Key).Select(m => m.Value).FirstOrDefault();
					if (foundCommand != null)
					{
						if (foundCommand.Type == "GEO")
						{
							return SaveGeoPositionCommand(command, context);
						}

						foundCommand.Processed = true;
						foundCommand.Confirmed = true;
					}
					else
					{
						using (ISession session = NHibernateHelper.OpenSession())
						{
							// The database path uses the "id" parameter instead of the whole Key,
							// and a GEO message here goes to the binary geo handler, which reads
							// the "coord" parameter. A Key without an "id" parameter does nothing.
							Dictionary<string, string> parameters = ExtractParameters(command.Key);
							string coreId = parameters.ContainsKey("id") ? parameters["id"] : null;

							if (coreId != null)
							{
								SocketMessage message = new UserRepository().GetMessage(Guid.Parse(coreId), session);
								if (message != null)
								{
									if (message.Type == "GEO")
									{
										return BinarySaveGeoPositionCommand(command, bytes, context);
									}

									if (message.Type == "SQL")
									{
										runner.RemoveMessage(coreId, message, session);
									}
									else
									{
										runner.RemoveMessage(coreId, message, session);
									}
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					// Exceptions are logged and the lock is released in the finally block; the
					// handler then returns null.
					Logger.Error(ex.Message, ex);
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(runner._lock);
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Обработчик подтверждения получения сообщения клиентом
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="bytes">Бинарные данные</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command BinaryRecievedCommand(Command command, byte[] bytes, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			MessageCollector runner = ConverterService.Threads[context.SessionID];
			if (runner != null)
			{
				bool flag = false;
				try
				{
					Monitor.Enter(runner._lock, ref flag);

					// The whole Key must be present in the in-memory Messages before the message
					// is marked received.
					if (runner.Messages.ContainsKey(command.Key))
					{
						runner.MarkMessageRecieved(command.Key);
					}
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(runner._lock);
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Обработчик ответов об ошибках на сообщения клиента
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="bytes">Бинарные данные</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command BinaryErrorCommand(Command command, byte[] bytes, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			string address = context.RemoteEndPoint.Address.ToString();
			if (!address.StartsWith("203.0.113.1") && !address.StartsWith("203.0.113.2"))
			{
				Logger.Debug("Client error message: " + command.Value);
			}

			UserRepository repository = new UserRepository();

			bool isZipOrAttachment = false; // sending zip archive or attachment flag
			Dictionary<string, string> parameters = ExtractParameters(command.Key);
			// The message id is the "id" parameter when present, otherwise the whole Key. The
			// cleanup of "SD" transfers mirrors ErrorCommand, but every exception in it is
			// ignored.
			string tid = (parameters.ContainsKey("id")) ? parameters["id"] : command.Key;
			try
			{
				using (ISession session = NHibernateHelper.OpenSession())
				{
					SocketMessage message = repository.GetMessage(Guid.Parse(tid), session);
					if (message != null)
					{
						isZipOrAttachment = message.Type == "SD";
						if (isZipOrAttachment)
						{
							// check for retrying attempts
							MessageCollector runner = ConverterService.Threads[context.SessionID];
							lock (runner._lock)
							{
								message.Errors++;

								FilePart part = message.FilePart;
								IEnumerable<FilePart> parts = repository.GetFilePartsBySourceId(part.SourceId, runner.ChiefId, session);
								foreach (FilePart curPart in parts)
								{
									// Удаление команды вместе с записью о частях в случае, если мы в состоянии отменить отдачу запроса по идентификатору
									IEnumerable<SocketMessage> messages = repository.GetMessageByFilePartId(curPart.FilePartId.Id, session);
									if (messages != null)
									{
										foreach (SocketMessage m in messages)
										{
											repository.RemoveMessage(m, session);
											if (runner.Messages.ContainsKey(m.Id.ToString()))
											{
												runner.Messages[m.Id.ToString()].Processed = true;
											}
										}
									}

									repository.DeleteObject(curPart, session);
								}
							}
						}
					}
				}
			}
			catch
			{
			}

			if (!isZipOrAttachment)
			{
				MessageCollector runner = ConverterService.Threads[context.SessionID];
				if (runner != null)
				{
					bool flag = false;
					try
					{
						Monitor.Enter(runner._lock, ref flag);

						using (ISession session = NHibernateHelper.OpenSession())
						{
							// Guid.Parse here is outside any catch, so an id that is not a GUID
							// throws out to the dispatcher, which replies "Unexpected error".
							SocketMessage message = new UserRepository().GetMessage(Guid.Parse(tid), session);
							runner.RemoveMessage(tid, message, session);
						}
					}
					finally
					{
						if (flag)
						{
							Monitor.Exit(runner._lock);
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Обработчик запроса статуса соединения
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="bytes">Бинарные данные</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command BinaryStatusCommand(Command command, byte[] bytes, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			return new Command { Type = "OK", Key = command.Key };
		}

		/// <summary>
		/// Обработчик запроса сообщений с бинарным телом
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="bytes">Бинарные данные</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command BinaryMessageCommand(Command command, byte[] bytes, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			string sender = GetSender(context);
			if (string.IsNullOrEmpty(sender))
			{
				return new Command { Type = "OK", Key = command.Key, Value = "OFFLINE" };
			}

			// The receiver comes from the "to" parameter, or is empty when that parameter is
			// missing, and the text is the payload decoded as UTF-8. An empty or null payload
			// gives the EMPTY reply and nothing is stored.
			Dictionary<string, string> parameters = ExtractParameters(command.Key);
			bool hasValue = bytes != null && bytes.Length != 0;
			string to = string.Empty;
			if (parameters.ContainsKey("to"))
			{
				to = parameters["to"];
			}

			if (!hasValue)
			{
				return new Command { Type = "OK", Key = command.Key, Value = "EMPTY" };
			}

			using (ISession session = NHibernateHelper.OpenSession())
			{
				string textValue = Encoding.UTF8.GetString(bytes);
				SocketMessage message = new SocketMessage { Receiver = to, Sender = sender, Text = textValue, Priority = 1f };
				new UserRepository().SaveMessage(message, session);
				Logger.Debug("Saved message " + message.Id + ":" + textValue + " for " + to);
			}

			return new Command { Type = "OK", Key = command.Key };
		}

		/// <summary>
		/// Проверяет необходимость отсылки текущих координат пользователю
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="bytes">Бинарные данные</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command BinaryGeoMessageCommand(Command command, byte[] bytes, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			string sender = GetSender(context);
			if (string.IsNullOrEmpty(sender))
			{
				return new Command { Type = "OK", Key = command.Key, Value = "OFFLINE" };
			}

			// Nothing is stored. An empty payload returns null, and any other payload returns OK
			// with "EMPTY".
			bool hasValue = bytes != null && bytes.Length != 0;
			if (!hasValue)
			{
				return null;
			}

			return new Command { Type = "OK", Key = command.Key, Value = "EMPTY" };
		}

		/// <summary>
		/// Обработчик добавления координат местоположения пользователя, бинарная версия обработчика
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="bytes">Бинарные данные</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		private static Command BinarySaveGeoPositionCommand(Command command, byte[] bytes, WebSocketSession context)
		{
			Command checkResult = CheckConnection(command, context);
			if (checkResult != null)
			{
				return checkResult;
			}

			string sender = GetSender(context);
			if (string.IsNullOrEmpty(sender))
			{
				return null;
			}

			Dictionary<string, string> parameters = ExtractParameters(command.Key);
			// The coordinates come from the "coord" parameter instead of Value and are parsed the
			// same way as in SaveGeoPositionCommand; a missing parameter gives one field and
			// returns null.
			string coord = parameters.ContainsKey("coord") ? parameters["coord"] : string.Empty;
			if (coord.StartsWith("[") && coord.EndsWith("]"))
			{
				coord = coord.Substring(1, coord.Length - 2);
			}

			string[] geoValues = coord.Split(',');
			if (geoValues.Length != 3)
			{
				return null;
			}

			try
			{
				double latitude = double.Parse(geoValues[0], CultureInfo.InvariantCulture);
				double longtitude = double.Parse(geoValues[1], CultureInfo.InvariantCulture);
				DateTime tStamp = DateTime.Parse(geoValues[2], CultureInfo.InvariantCulture);

				UserRepository repository = new UserRepository();
				Guid requestId;

				try
				{
					// A missing or non-GUID "id" gives a fresh request id. The later
					// parameters["id"] lookup then throws after the position has been saved, and
					// the outer catch logs it.
					requestId = Guid.Parse(parameters["id"]);
				}
				catch (Exception)
				{
					requestId = Guid.NewGuid();
				}

				using (ISession session = NHibernateHelper.OpenSession())
				{
					UserGeoPosition geoPosition = new UserGeoPosition { Email = sender, Longitude = longtitude, Latitude = latitude, TStamp = tStamp, RequestId = requestId };
					repository.SaveObject(geoPosition, session);
				}

				MessageCollector runner = ConverterService.Threads[context.SessionID];
				if (runner != null)
				{
					lock (runner._lock)
					{
						using (ISession session = NHibernateHelper.OpenSession())
						{
							SocketMessage message = new UserRepository().GetMessage(Guid.Parse(parameters["id"]), session);
							runner.RemoveMessage(parameters["id"], message, session);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex.Message, ex);
			}

			return null;
		}
		#endregion

		#region Interface implementation

		/// <summary>
		/// Осуществляет обработку команд, полученных от клиентки
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		public static Command ProcessClientCommand(Command command, WebSocketSession context)
		{
			// Пришла пустая команда - сразу
			if (command.Key == null || command.Type == null)
			{
				// A command without Key or Type produces no reply.
				return null;
			}

			if (CommandTypes.ContainsKey(command.Type))
			{
				// This text dispatcher has no catch, so exceptions thrown by a handler propagate
				// to the caller.
				return CommandTypes[command.Type](command, context);
			}

			// Unknown types get an error reply that echoes the Key.
			return new Command { Key = command.Key, Type = "ERROR", Value = "Command not found" };
		}

		/// <summary>
		/// Осуществляет бинарную обработку команд, полученных от клиентки
		/// </summary>
		/// <param name="command">Полученная команда</param>
		/// <param name="bytes">Бинарные данные</param>
		/// <param name="context">Сессия пользователя</param>
		/// <returns>Ответ на команду</returns>
		public static Command ProcessClientCommand(Command command, byte[] bytes, WebSocketSession context)
		{
			if (command.Key == null || command.Type == null)
			{
				return null;
			}

			if (CommandTypesWithData.ContainsKey(command.Type))
			{
				// Unlike the text path, any exception thrown by a handler is logged and turned
				// into an "Unexpected error" reply that carries the original Key.
				try
				{
					return CommandTypesWithData[command.Type](command, bytes, context);
				}
				catch (Exception ex)
				{
					Logger.Error(ex.Message, ex);
					return new Command
					{
						Key = command.Key,
						Type = "ERROR",
						Value = "Unexpected error"
					};
				}
			}

			return new Command { Key = command.Key, Type = "ERROR", Value = "Command not found" };
		}
		#endregion
	}
}
