/*
 * Polls for collisions that are due to be sent, saves each one as an .eml file under the out
 * directory, and hands that file to a background thread that mails it over SMTP. Run polls again
 * every 10 seconds until Stop sets the static Stopped flag. Every Sender thread reads the same
 * flag, so stopping also cuts their retries short. A collision is set to OnSendToServer before its
 * thread starts, and the thread later sets it to SendToServer or Extracted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF;
using Impersonator = SOLDEVO.Briefcase.WF.Activities.SendEmailActivity.Impersonator;
using Chilkat;
using log4net;

namespace SOLDEVO.Briefcase.Service
{
	public class CollisionSender : IServerProcess
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(CollisionSender));
		public static bool Stopped = false;

		/// <summary>
		/// Set in Run's finally block, so it shows that the loop has actually exited, not only that
		/// a stop was requested.
		/// </summary>
		public bool IsStopped { get; private set; }
		public void Run()
		{
			IsStopped = false;
			Stopped = false;

			try
			{
				while (!Stopped)
				{
					try
					{
						MobileChiefSettings settings = ConverterService.Settings;

						string outDir;
						IEnumerable<Collision> inColl;
						var parcelRepository = new ParcelRepository();
						using (var session = NHibernateHelper.OpenSession())
						{
							// The out directory and the pending collisions are read in one short
							// session. Each collision later opens its own session to update its
							// state.
							outDir = SettingsHelper.GetOutDir(settings.RequestCreateSettings);
							inColl = parcelRepository.GetCollisionsToSend(session);
						}

						foreach (Collision collision in inColl)
						{
							if (Stopped)
								break;
							User user = UserHelper.GetUser(collision.Adressee);
							if (user == null)
							{
								parcelRepository.DeleteCollision(collision.Id); // Удаляем сообщение для несуществующего юзера
								continue;
							}

							string messagePath = Path.Combine(outDir, collision.Adressee);
							if (!Directory.Exists(messagePath))
								Directory.CreateDirectory(messagePath);

							// The per-collision directory is deleted and recreated, so an .eml or
							// .senderror left by an earlier attempt for the same Id never reaches
							// the new sender.
							messagePath = Path.Combine(messagePath, collision.Id);
							if (Directory.Exists(messagePath))
								Directory.Delete(messagePath, true);

							Directory.CreateDirectory(messagePath);
							// Users on HTTP transport get the mail only at the bounce address.
							// Other users get it at their own address and at the bounce address.
							var addressees = user.HttpTransport ? new[] { settings.BounceAddress } : new[] { collision.Adressee, settings.BounceAddress };
							SaveCollisionToEmail(collision, messagePath, addressees);

							using (var session = NHibernateHelper.OpenSession())
							{
								// The state is reloaded by Id and saved before the sender thread
								// is created, so the thread's own state update comes after this
								// one.
								Collision item = parcelRepository.GetCollision(collision.Id, session);
								item.State = ParcelState.OnSendToServer;
								parcelRepository.SaveObject(item, session);
							}

							string[] letters = Directory.GetFiles(messagePath, "*.eml", SearchOption.TopDirectoryOnly);
							// No thread starts when SaveCollisionToEmail wrote no file, as happens
							// when it returns early on an exceeded length.
							if (letters.Any())
							{
								var sender = new Sender(messagePath, collision.Id);
								var senderThread = new Thread(sender.SendLetter);
								senderThread.Start();
								Thread.Sleep(2000);
							}
						}

						Thread.Sleep(10000);
					}
					catch (Exception ex)
					{
						// A failed pass is logged together with its inner exceptions, and the loop
						// waits 60 seconds instead of exiting.
						WriteErrorLog(ex);
						Thread.Sleep(60 * 1000);
					}
				}
			}
			catch (Exception ex)
			{
				WriteErrorLog(ex);
			}
			finally
			{
				IsStopped = true;
			}
		}

		private static void WriteErrorLog(Exception ex)
		{
			Logger.Error(ex.Message, ex);
			if (ex.InnerException != null)
				WriteErrorLog(ex.InnerException);
		}

		private void SaveCollisionToEmail(Collision collision, string messagePath, string[] addressees)
		{
			MobileChiefSettings settings = ConverterService.Settings;

			bool lengthExceeded;
			string subject = collision.Title;
			Email email = GenerateEmail(collision.Text, subject, addressees, out lengthExceeded, settings.BounceAddress);
			if (lengthExceeded) return;
			string emailPath = Path.Combine(messagePath, "Email.eml");
			if (!email.SaveEml(emailPath))
				throw new Exception(email.LastErrorText);
		}
		public void Stop()
		{
			Stopped = true;
		}
		/// <summary>
		/// The bounce address is added as the only To when no address parsed, and as CC otherwise.
		/// For an HTTP-transport user the list holds just the bounce address, so it is added once
		/// as To and once more as CC. Addresses that MailAddress cannot parse are logged and
		/// skipped.
		/// </summary>
		private static Email GenerateEmail(string htmlText, string subj, IEnumerable<string> to, out bool lengthExceeded, string bounceAddress)
		{
			MobileChiefSettings settings = ConverterService.Settings;

            lengthExceeded = false;
			// 1. Отправитель
			MailAddress from = string.IsNullOrEmpty(settings.SmtpServer.Name)
				? new MailAddress(settings.SmtpServer.EmailAddress)
				: new MailAddress(settings.SmtpServer.EmailAddress, settings.SmtpServer.Name);
			// 2. Заголовок
			var email = new Email { From = @from.ToString(), Subject = subj, BounceAddress = bounceAddress};
			// 3. Тело сообщения
			email.SetHtmlBody(htmlText);
			// 4.2 Получатели
			int addedAddresses = 0;
			to.Foreach(e =>
			{ try
				{ var mailAddr = new MailAddress(e);
					email.AddTo(mailAddr.DisplayName, mailAddr.Address);
					addedAddresses++;
				}
				catch (Exception ex) {
					Logger.Error(@"Exception while adding the address: " + e + ": " + ex.Message, ex);
				}
			});
			email.AddHtmlAlternativeBody(htmlText);
			// 0-длина - будет ошибка!
			if (addedAddresses == 0) email.AddTo("Технолог Портфеля", bounceAddress); else email.AddCC("Технолог Портфеля", bounceAddress);
			return email;
		}

		private class Sender
		{
			private readonly string _path;
			private readonly string _id;

			public Sender(string path, string id)
			{
				_path = path;
				_id = id;
			}

			public void SendLetter()
			{
				var parcelRepository = new ParcelRepository();

				string errorstr = "";

				try
				{
					string[] letters = Directory.GetFiles(_path, "*.eml", SearchOption.TopDirectoryOnly);
					foreach (string emlName in letters)
					{
						if (Stopped)
							break;
						int count = 0;
						bool sended = false;
						// Each file gets up to 10 attempts with a 60 second pause after each
						// failure, so a file that never goes through holds the thread for about 10
						// minutes. A stop request ends the retries early.
						while (!sended && count < 10)
						{
							if (Stopped)
								break;
							count++;
							try
							{
								SendEml(emlName);
								sended = true;
							}
							catch (Exception ex)
							{
								errorstr += ex.Message + "\n" + ex.StackTrace + "\n";
								Logger.Error(ex.Message, ex);
								Thread.Sleep(60 * 1000);
							}
						}

						// After the last failed attempt, every collected error message and stack
						// trace is written to .senderror in the same directory. errorstr is not
						// cleared between files.
						if (!sended)
						{
							using (StreamWriter writer = File.CreateText(Path.Combine(_path, ".senderror")))
							{
								writer.Write(errorstr);
							}
						}
					}

					// This state update runs whether or not the files were sent. A send failure
					// shows only in .senderror and in the log.
					using (var session = NHibernateHelper.OpenSession())
					{
						Collision item = parcelRepository.GetCollision(_id, session);
						// При остановке службы коллизия снова ставится в очередь отправки
						item.State = Stopped ? ParcelState.Extracted : ParcelState.SendToServer;
						parcelRepository.SaveObject(item, session);
					}
				}
				catch (Exception ex)
				{
					Logger.Error(ex.Message, ex);
				}
			}

			/// <summary>
			/// Errors are logged here and then rethrown, so SendLetter logs them a second time and
			/// counts the failure as a retry.
			/// </summary>
			private void SendEml(string emlName)
			{
				MobileChiefSettings settings = ConverterService.Settings;

				Logger.Debug("Sending email: " + emlName);
				try
				{
					if (!File.Exists(emlName))
						throw new Exception("Не найден файл содержащий email: " + emlName);
					string username = "";
					string password = "";
					Impersonator impersonator = null;
					Logger.Debug("AuthMethod: " + settings.SmtpServer.AuthMethod);
					string mode = settings.SmtpServer.AuthMethod == null ? "" : settings.SmtpServer.AuthMethod.ToUpper();
					try
					{
						switch (mode)
						{
							case "NTLM":
								string[] userparts = settings.SmtpServer.Login.Split(new[] { @"\" }, StringSplitOptions.None);
								if (userparts.Length > 1)
								{
									impersonator = new Impersonator(userparts[0], userparts[1], settings.SmtpServer.Password);
								}
								else
									impersonator = new Impersonator("", settings.SmtpServer.Login, settings.SmtpServer.Password);
								break;
							case "":
							case "NONE":
								break;
							case "LOGIN":
								username = settings.SmtpServer.Login;
								password = settings.SmtpServer.Password;
								break;
							default:
								throw new Exception("Неизвестный тип авторизации");
						}

						using (var mailman = new MailMan())
						{
							mailman.UnlockComponent("MAILMAN_UNLOCK_CODE_PLACEHOLDER");
							mailman.SmtpHost = settings.SmtpServer.Host;
							mailman.SmtpPort = settings.SmtpServer.Port;
							mailman.SmtpAuthMethod = settings.SmtpServer.AuthMethod;
							mailman.SmtpUsername = username;
							mailman.SmtpPassword = password;
							// A UseSSL value that is empty or "Нет" means plain SMTP, "SSL" means
							// implicit SSL and "TLS" means STARTTLS. Any other value leaves
							// MailMan's defaults in place.
							if (string.IsNullOrEmpty(settings.SmtpServer.UseSSL) || settings.SmtpServer.UseSSL == "Нет")
							{
								mailman.SmtpSsl = false;
								mailman.StartTLS = false;
							}
							else if (settings.SmtpServer.UseSSL == "SSL")
							{
								mailman.SmtpSsl = true;
								mailman.StartTLS = false;
							}
							else if (settings.SmtpServer.UseSSL == "TLS")
							{
								mailman.SmtpSsl = false;
								mailman.StartTLS = true;
							}

							mailman.UseApop = true;

							var email = new Email();
							email.LoadEml(emlName);

							email.SendEncrypted = settings.Encrypt;
							email.SendSigned = settings.Sign;

							if (!mailman.SendEmail(email))
								throw new Exception(mailman.LastErrorText);
						}
					}
					finally
					{
						if (impersonator != null)
							impersonator.UndoImpersonation();
					}
				}
				catch (Exception ex)
				{
					Logger.Error(ex.Message, ex);
					throw;
				}
			}
		}
	}
}
