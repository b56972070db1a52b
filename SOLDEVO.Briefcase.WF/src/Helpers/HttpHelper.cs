/*
 * Stores incoming notifications as parcels, collisions and per-address web directories, and reads
 * zipped messages back into an HttpInfo. SaveParcels and SaveToToWebDirectory both expand a user
 * into its email plus its comma-separated copy and mirror addresses, and, for a Chief, each worker
 * with SendParcels set. SaveInfo writes one directory per address and key, and fills MD5 checksums
 * into info.Files. CombineWithin checks every key, data file name and zip entry name before use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.DeloExport;
using SOLDEVO.Briefcase.WF.Types;
using SOLDEVO.Briefcase.WF.Types.Events;
using Chilkat;
using Briraria.Delo.WF;
using SOLDEVO.Briefcase.Common.AdditionalTypes;

namespace SOLDEVO.Briefcase.WF.Helpers
{
	/// <summary>
	/// Этот класс сохраняет и читает отправления
	/// </summary>
	public static class HttpHelper
	{
		private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(HttpHelper));

		/// <summary>
		/// Missing department data gives empty LID, FIO and Post and a null Organization; chiefId
		/// is used only when the user is a Worker.
		/// </summary>
		public static RegisteredUser ToRegisteredUser(this User user, string chiefId, NHibernate.ISession session)
		{
			var up = new UserRepository();

			Department department = up.GetDepartment(user.Id, session);
			// Workers' addresses are appended below to this copy of the user's mirror addresses.
			RegisteredUser regUser = new RegisteredUser
			                         	{
			                         		Id = user.Id,
			                         		LID = department == null ? "" : department.Due,
			                         		Value = user.Email,
			                         		FIO = department == null ? "" : department.Surname,
			                         		Post = department == null ? "" : department.Post,
											Organization = department == null ? null : department.Organization,
			                         		CopyAdresses = user.EmailCopies,
			                         		MirrorAddresses = user.MirrorEmails,
			                         		Changed = user.Changed
			                         	};

			regUser.PhotoTimestamp = up.GetUserPhotoTimestamp(user, session);

			if (user is Chief)
			{
				var workers = (user as Chief).Workers.Where(w => w.SendParcels).ToList();

				if (workers !=null && workers.Count>0)
				{
					// Starting from an empty string lets the separator check skip the comma for
					// the first address.
					if (regUser.MirrorAddresses == null)
						regUser.MirrorAddresses = ""; //protection for no nulls

					foreach (Worker worker in workers)
					{
						// Example: mirrors "a@x" and workers b and c give "a@x,b,c"; with no
						// mirrors the result is "b,c".
						regUser.MirrorAddresses =
							regUser.MirrorAddresses + ("" == regUser.MirrorAddresses ? "" : ",") +
							worker.Email;
					}

				}
			}
			else if (user is Worker)
			{
				regUser.Chief = chiefId;
			}

			return regUser;
		}

		/// <summary>
		/// Этот метод готовит почтовые отправления
		/// </summary>
		/// <param name="notifyItem"></param>
		/// <param name="settings"></param>
		/// <param name="deloApi"></param>
		public static void SaveParcels(this HttpInfo info, NotifyItem notifyItem, BaseSettings settings, IDeloApi deloApi)
		{
			//создаем объект-отправление
			var adresees = GetAdresees(notifyItem.Chief);

			// The chief's addresses come first, then each sending worker's; duplicates are not
			// removed.
			foreach (Worker worker in notifyItem.Chief.Workers.Where(w => w.SendParcels))
			{
				adresees.AddRange(GetAdresees(worker));
			}

			ParcelRepository repository = new ParcelRepository();

			// Parcels are looked up by message key and address, so a repeated notification updates
			// the stored parcel instead of adding one.
			using (NHibernate.ISession session = NHibernateHelper.OpenSession())
				foreach (string adress in adresees)
				{
					Parcel parcel = repository.GetParcel(info.Key, adress, session);
					if (parcel == null)
					{
						parcel = new Parcel
						{
							NotifyItem = notifyItem
						};
					}

					parcel.ParcelIdentifier.Key = info.Key;
					parcel.ParcelIdentifier.Adressee = adress;
					// A non-empty ParentKey must be a GUID string, or the Guid constructor throws.
					if (!string.IsNullOrEmpty(notifyItem.Event.ParentKey))
						parcel.ParentId = new Guid(notifyItem.Event.ParentKey);
					parcel.Read = notifyItem.Event.Read;
					parcel.State = ParcelState.Extracted;
					// A subject ending in " Server:Finished" or starting with
					// "RE:ServiceSubject:INITIATIVE" marks the parcel finished even when the event
					// is not.
					parcel.FinishedNotification = ((info.Subject != null && (info.Subject.EndsWith(" Server:Finished") ||
					                                                         info.Subject.StartsWith("RE:ServiceSubject:INITIATIVE"))) ||
					                               notifyItem.Event.Finished);
				    parcel.WithdrawNotification = notifyItem.Event.Withdraw;
				    parcel.Priority = notifyItem.Chief.Priority;
					repository.SaveParcel(parcel, session);
					// Only the chief's primary address leads to a statistics record.
					if (adress == notifyItem.Chief.Email)
						StatisticsHelper.WriteStatisticsRecord(settings, parcel, notifyItem.Chief, session, repository);
				}
		}

		/// <summary>
		/// Copy and mirror lists are split on commas, trimmed, and empty entries dropped: " a@x,
		/// ,b@y" adds a@x and b@y. A null user yields an empty list.
		/// </summary>
		private static List<string> GetAdresees(User user)
		{
			if (user == null)
				return new List<string>();

			var adresees = new List<string> {user.Email};
			if (!string.IsNullOrEmpty(user.EmailCopies))
			{
			    string[] strings = user.EmailCopies.Split(',');
			    IEnumerable<string> where = strings.Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s));
			    adresees.AddRange(where);
			}
			if (!string.IsNullOrEmpty(user.MirrorEmails))
			{
			    string[] strings = user.MirrorEmails.Split(',');
			    IEnumerable<string> where = strings.Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s));
			    adresees.AddRange(where);
			}
			return adresees;
		}

		/// <summary>
		/// этот метод сохраняет коллизию
		/// </summary>
		/// <param name="info"></param>
		public static void SaveCollision(this HttpInfo info)
		{
			var parcel = new Collision
			             	{
			             		Adressee = info.UserAddress,
			             		Id = info.Key,
			             		State = ParcelState.Extracted,
			             		Text = info.Body,
			             		Title = info.Subject
			             	};
			ParcelRepository repository = new ParcelRepository();
			repository.SaveObject(parcel);
		}

		/// <summary>
		/// This method saves info to http server directory
		/// </summary>
		/// <param name="info"></param>
		/// <param name="user"></param>
		public static void SaveToToWebDirectory(this HttpInfo info, User user, BaseSettings settings)
		{
			Logger.Debug("Saving message to HTTP directory");
			var outStorage = SettingsHelper.GetHttpOutDir(settings);
			SaveInfo(info, outStorage, user);

			// Sending workers get their own copies in the same out directory.
			if (user is Chief)
				foreach (
					var worker in (user as Chief).Workers.Where(w => w.SendParcels)
					)
				{
					SaveInfo(info, outStorage, worker);
				}
		}

		/// <summary>
		/// Unlike GetAdresees, entries are not trimmed or filtered, and each becomes a folder name.
		/// </summary>
		private static IEnumerable<string> GetUserPaths(User user)
		{
			var paths = new List<string>();
			paths.Add(user.Email);
			if (!string.IsNullOrEmpty(user.EmailCopies))
			{
				var mailAddreses = user.EmailCopies.Split(',');
				paths.AddRange(mailAddreses);
			}
			if (!string.IsNullOrEmpty(user.MirrorEmails))
			{
				var mailAddreses = user.MirrorEmails.Split(',');
				paths.AddRange(mailAddreses);
			}
			return paths;
		}

		public static void SaveInfo(HttpInfo info, string outStorage, User user)
		{
			// Each address's key directory is deleted and recreated, so saving a key again
			// replaces earlier content.
			var userPaths = GetUserPaths(user);
			foreach (string userPath in userPaths)
			{
				var userStoryage = Path.Combine(outStorage, userPath);
				userStoryage = CombineWithin(userStoryage, info.Key);
				if (Directory.Exists(userStoryage))
					Directory.Delete(userStoryage, true);

				Directory.CreateDirectory(userStoryage);
				if (info.Request != null)
				{
					string requestFilePath = Path.Combine(userStoryage, "Email.qry");

			        // The request is shared across users, so WorkerUserId is cleared for
			        // non-workers rather than left from a worker's pass.
			        if (user is Worker)
			            info.Request.WorkerUserId = user.UserId;
			        else
			            info.Request.WorkerUserId = null;

					Serializer.SerializeToXml(info.Request, requestFilePath);
				}

				// Files named like any DataFileName entry, compared case-insensitively, are
				// skipped because info.Data supplies them below.
				foreach (
					string file in
						info.FilesFullNames.Select(@file => new {file, fileInfo = new FileInfo(@file)})
						.Where(
							a =>
							info.DataFileName == null ||
							info.DataFileName.All(d => d.ToUpper() != a.fileInfo.Name.ToUpper())).Select(a => a.file))
				{
					var fInfo = new FileInfo(file);
					// Only Email.qry and .xml files are copied, yet every remaining file gets a
					// Base64 MD5 checksum on the info.Files entry of the same name.
					if (fInfo.Name == "Email.qry" || fInfo.Extension.ToUpper() == ".XML")
						File.Copy(file, Path.Combine(userStoryage, fInfo.Name));

				    using (MD5 md5 = MD5.Create())
				    {
				        using (FileStream stream = File.OpenRead(file))
				        {
				            byte[] hash = md5.ComputeHash(stream);
				            HttpFile httpFile = info.Files.FirstOrDefault(f => f.Name == fInfo.Name);
				            if(httpFile!=null)
				                httpFile.Checksum = Convert.ToBase64String(hash);
				        }
				    }
				}
				// Data[i] is written to DataFileName[i]; the directory is new, so each file starts
				// empty.
				if (info.DataFileName != null)
					for (int i = 0; i < info.DataFileName.Count; i++)
					{
						if (info.Data != null)
						{
							using (
								FileStream fstr =
									new FileStream(CombineWithin(userStoryage, info.DataFileName[i]), FileMode.OpenOrCreate))
							{
								fstr.Write(info.Data[i], 0, info.Data[i].Length);
							}
						}
					}
				string filename = Path.Combine(userStoryage, "HttpInfo.xml");
				// info is shared, so after the loop UserAddress holds the last address.
				info.UserAddress = userPath;
				Serializer.SerializeToFile(info, filename);

                // The hash is taken after writing, so HttpInfo.xml cannot contain its own
                // checksum; the value appears in the next address's copy.
                using (MD5 md5 = MD5.Create())
                {
                    using (FileStream stream = File.OpenRead(filename))
                    {
                        byte[] hash = md5.ComputeHash(stream);
                        HttpFile httpFile = info.Files.FirstOrDefault(f => f.Name == "HttpInfo.xml");
                        if (httpFile != null)
                            httpFile.Checksum = Convert.ToBase64String(hash);
                    }
                }
			}
		}

		private static string CombineWithin(string baseDir, string relative)
		{
			string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
			string prefix = fullBase.EndsWith(Path.DirectorySeparatorChar.ToString())
				? fullBase
				: fullBase + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(Path.Combine(fullBase, relative));
			if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException("Path '" + relative + "' is outside of directory '" + fullBase + "'");
			return Path.Combine(baseDir, relative);
		}


		/// <summary>
		/// Matching is exact and case-sensitive; any other string, including null, gives
		/// InfoType.Custom.
		/// </summary>
		public static InfoType InfoTypeFromString(string infoName)
		{
			switch (infoName)
			{
				case "Collision":
					return InfoType.Collision;
				case "Init":
					return InfoType.Init;
				case "Reply":
					return InfoType.Reply;
				case "Message":
					return InfoType.Message;
				default:
					return InfoType.Custom;
			}
		}

		/// <summary>
		/// This method reads Zip file catched by web site and makes info reatated to it
		/// </summary>
		/// <param name="tempPath"></param>
		/// <returns></returns>
		public static HttpInfo ReadFromZip(string tempPath)
		{
			using (Zip zip = new Zip())
			{
				zip.UnlockComponent("CHILKAT_ZIP_UNLOCK_CODE");
				// Code page 65001 is UTF-8, so entry names are decoded as UTF-8.
				zip.OemCodePage = 65001;
				zip.OpenZip(Path.Combine(tempPath, "Message.zip"));
				// All entry names are checked before extraction, so one name escaping tempPath
				// throws and nothing is unzipped.
				for (int i = 0; i < zip.NumEntries; i++)
				{
					CombineWithin(tempPath, zip.GetEntryByIndex(i).FileName);
				}
				zip.Unzip(tempPath);
				zip.CloseZip();
			}
			// HttpInfo.xml must be among the extracted entries.
			var info = Serializer.DeserializeFromFile<HttpInfo>(Path.Combine(tempPath, "HttpInfo.xml"));
			return info;
		}

		/// <summary>
		/// Reads names and uncompressed sizes from the zip directory without extracting.
		/// </summary>
		public static List<HttpFile> GetZipContents(string file)
		{
			List<HttpFile> result = new List<HttpFile>();
			using (Zip zip = new Zip())
			{
				zip.UnlockComponent("CHILKAT_ZIP_UNLOCK_CODE");
				zip.OemCodePage = 65001;
				zip.OpenZip(file);
				for (int i = 0; i < zip.NumEntries; i++)
				{
					result.Add(new HttpFile
					           	{
					           		Name = zip.GetEntryByIndex(i).FileName,
					           		Size = zip.GetEntryByIndex(i).UncompressedLength
					           	}
					);
				}
				zip.CloseZip();
			}
			return result;
		}
	}
}
