/*
 * Writes commands to WebSocket sessions as text or as binary frames carrying one file part, and
 * removes a session from ConverterService's shared collections. Send failures are logged and
 * swallowed, so callers never get an exception from sending.
 */
namespace SOLDEVO.Briefcase.Service
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Text;

	using SOLDEVO.Briefcase.Common;

	using log4net;

	using SuperSocket.WebSocket;

	/// <summary>
	/// Отправка команд клиенту и удаление подключений
	/// </summary>
	public static class WebSocketHelper
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(WebSocketHelper));

		/// <summary>Размер части файла (FilePart.PartSize КБ)</summary>
		private const int PartBytes = FilePart.PartSize * 1024;

		/// <summary>Отправляет команду текстом: type[key]:value</summary>
		public static void SendCommand(WebSocketSession session, Command command)
		{
			try
			{
				session.Send(command.ToString(false));
			}
			catch (Exception ex)
			{
				Logger.Error(ex.Message, ex);
			}
		}

		/// <summary>Отправляет команду бинарно: type[key]value, "###", часть файла (для SD)</summary>
		public static void SendBinaryCommand(WebSocketSession session, Command command)
		{
			try
			{
				// The separator is always appended, even when no file data follows.
				byte[] header = Encoding.UTF8.GetBytes(command.ToString(true) + "###");
				byte[] data = new byte[0];
				FilePart part = command.FilePart;
				if (part != null && part.Length > 0)
				{
					using (var stream = new FileStream(part.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						// Part index times part size gives the byte offset, computed as long so
						// large files do not overflow int.
						long offset = (long)part.FilePartId.Index * PartBytes;
						stream.Seek(offset, SeekOrigin.Begin);
						// The last part comes out shorter and a part past the end comes out empty;
						// Max(0, ...) keeps the length from going negative.
						data = new byte[Math.Max(0, Math.Min(PartBytes, stream.Length - offset))];
						// Read can return fewer bytes than asked, so the loop reads until the
						// buffer is full.
						int read = 0;
						while (read < data.Length) read += stream.Read(data, read, data.Length - read);
					}
				}
				byte[] frame = new byte[header.Length + data.Length];
				header.CopyTo(frame, 0);
				data.CopyTo(frame, header.Length);
				session.Send(frame, 0, frame.Length);
			}
			catch (Exception ex)
			{
				Logger.Error(ex.Message, ex);
			}
		}

		/// <summary>Удаляет подключение из списков и останавливает его рассылку; close - закрыть сокет</summary>
		public static void RemoveConnection(WebSocketSession session, bool close)
		{
			// All five collections change under one lock, so no other locked reader sees a
			// half-removed session.
			lock (ConverterService.Lock)
			{
				MessageCollector runner = ConverterService.Threads[session.SessionID];
				if (runner != null)
				{
					runner.Stop();
					ConverterService.Threads.Remove(session.SessionID);
				}
				ConverterService.Clients.Remove(session.SessionID);
				ConverterService.Servers.Remove(session.SessionID);
				ConverterService.Connections.Remove(session);
			}
			// The SessionClosed handler passes false because that socket is already closed.
			if (close)
			{
				session.Close();
			}
		}
	}
}
