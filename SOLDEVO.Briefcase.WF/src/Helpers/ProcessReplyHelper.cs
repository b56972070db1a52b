/*
 * Takes a chief's answer to a notification and applies it to the «Дело» records. The answer is
 * either an .eml message, whose attachments (zip archives included) are unpacked to a temporary
 * folder, or a folder that is already unpacked. ParseReply reads Operation.xml from that folder,
 * checks it against the original request and the current records, and then creates or edits a
 * resolution project, sets a visa or signature, or records a reply to a resolution. Database
 * writes run through ExecuteScript as impersonated scripts that own their transaction and are
 * retried on SqlException. Validation failures fill the shared Collision before throwing.
 * Successful actions return NotifyItem lists, while ParseReadReply only marks matching folder
 * items as read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.DeloExport;
using SOLDEVO.Briefcase.WF.Types;
using SOLDEVO.Briefcase.WF.Types.Events;
using Chilkat;
using Briraria.Delo.Common;
using Briraria.Delo.WF;
using Briraria.Delo96.Api.Entities;
using log4net;
using SOLDEVO.Briefcase.Common.AdditionalTypes;
using FolderType = SOLDEVO.Briefcase.Common.DAL.FolderType;
using Executor = SOLDEVO.Briefcase.WF.Types.Executor;

namespace SOLDEVO.Briefcase.WF.Helpers
{
	/// <summary>
	/// Сюда загружаются ответы из АРМа руководителя.
	/// </summary>
	public class ProcessReplyHelper
	{
		/// <summary>
		/// Интерфейс доступа к WCF-сервису СЭД «Дело».
		/// </summary>
		private readonly IDeloApi _iDeloApi;

		/// <summary>
		/// The request being answered. Its NotifyItem supplies the event type and the entity and
		/// sub-entity ISNs that every check and search uses. Its ParentId, or else its
		/// ParcelIdentifier.Key, becomes the ParentKey of each finishing event.
		/// </summary>
		private readonly Parcel _parcel;

		/// <summary>
		/// Руководитель - адресат проекта РК.
		/// </summary>
		private readonly Chief _chief;
		/// <summary>
		/// Workers of the chief flagged SendCollision, converted to users. Stays null when the
		/// constructor gets no chief; copied into every Collision the parse methods create.
		/// </summary>
		private readonly List<User> _collisionUsers;
		/// <summary>
		/// Supplies the temp directory, database connection string, install date and the
		/// WriteTasksProtocol switch, and is handed to every SettingsHelper log call.
		/// </summary>
		private readonly EmailProcessingSettings _settings;
		/// <summary>
		/// Read into the WorkflowInstanceId entry of the structured warnings that ParseReply writes
		/// when an action fails.
		/// </summary>
		private Guid _workflowInstanceId;
		/// <summary>
		/// Shared state. The parse methods load _entity and _subEntity from the parcel's ISNs,
		/// MarkEntityRead and the action methods read them, and the action methods reload
		/// _subEntity after their script so the events built afterwards see the committed record.
		/// </summary>
		private EntityBase _entity;
		private EntityBase _subEntity;
		/// <summary>
		/// Context passed to the SettingsHelper log calls so their entries carry the workflow
		/// instance id.
		/// </summary>
		private readonly Dictionary<string, object> _logDic;
		private static readonly ILog Logger = LogManager.GetLogger(typeof(ProcessReplyHelper));
		/// <summary>
		/// Prefix of the Title given to each finishing event, which appends " Server:Finished" to
		/// it.
		/// </summary>
		private string _subject;

		/// <summary>
		/// Replaced by a fresh CollisionInfo at the start of ParseReadReply and ParseReply, so it
		/// describes only the latest call. ParseReadReply swallows its errors, so for that method
		/// this is the only record of a failure.
		/// </summary>
		public CollisionInfo Collision { get; private set; }

		#region ctor

		/// <summary>
		/// Only stores its arguments and builds the collision user list. The chief may be null
		/// here, but both parse methods read _chief.Name and _chief.UserId and so need one.
		/// </summary>
		public ProcessReplyHelper(IDeloApi iDeloApi, Parcel parcel, Chief chief, EmailProcessingSettings settings, Guid workflowInstanceId, string subject)
		{
			_iDeloApi = iDeloApi;
			_settings = settings;
			_workflowInstanceId = workflowInstanceId;
			_logDic = new Dictionary<string, object>
						  {
							  {
								  "WorkflowInstanceId", workflowInstanceId.ToString()
							  }
						  };
			_subject = subject;
			_parcel = parcel;
			_chief = chief;
			if (_chief != null)
				_collisionUsers = _chief.Workers.Where(w => w.SendCollision).Select(w => w.ToUser()).ToList();
		}

		#endregion

		/// <summary>
		/// Reads the Operation.xml descriptor from the root of the unpacked folder. A missing file
		/// is logged and thrown. A file that fails to deserialize is rethrown with its message
		/// under a note that the file may be outdated. Neither case sets Collision, so ParseReply
		/// classifies both as ExecActionError.
		/// </summary>
		private Operation GetOperation(string unLoadAttachmentsPath)
		{
			string operationFinePath = Path.Combine(unLoadAttachmentsPath, "Operation.xml");
			if (!File.Exists(operationFinePath))
			{
				SettingsHelper.WriteErrorLog(_settings, this, Logger, _logDic, "Не найден файл \"{0}\".", null, operationFinePath);
				throw new Exception(String.Format("Cлужебный файл \"{0}\" не найден.", "Operation.xml"));
			}

			try
			{
				Operation operation = Serializer.DeserializeFromFile<Operation>(operationFinePath);
				return operation;
			}
			catch (Exception ex)
			{
				Logger.Error(ex.Message, ex);
				throw new Exception(String.Format("Возможно файл \"{0}\" устарел.\r\n{1}", "Operation.xml", ex.Message));
			}
		}

		/// <summary>
		/// Разбор письма.
		/// </summary>
		/// <param name="emailPath">Входящие параметры: путь к письму.</param>
		/// <param name="unLoadAttachmentsPath">Выходящие на выполнение действия параметры: путь к распакованным вложениям письма-реплики.</param>
		private void ExtractEmailAttachments(string emailPath, string unLoadAttachmentsPath)
		{
			// Loads the .eml and saves all attachments flat into the target folder. It then
			// unpacks each .zip among them into the same folder. Failing to load the message or
			// save its attachments throws with the library's LastErrorText. A failing archive is
			// only logged, so the remaining archives and the plain files are still processed.
			var email = new Email();
			if (!email.LoadEml(emailPath))
				throw new Exception(email.LastErrorText);

            SettingsHelper.WriteInfoLog(_settings, this, Logger, _logDic, "Загружен \"{0}\", количество аттачей: {1}", emailPath, email.NumAttachments);
			if (!email.SaveAllAttachments(unLoadAttachmentsPath))
				throw new Exception(email.LastErrorText);

			// The extension is compared upper-cased, so .zip, .ZIP and .Zip all match. Only files
			// directly in the folder are scanned, not subfolders created by earlier archives.
			var fileInfos = new DirectoryInfo(unLoadAttachmentsPath).GetFiles().Where(fInfo => fInfo.Extension.ToUpper() == ".ZIP").ToList();
			foreach (var fileInfo in fileInfos)
				try
				{
					ExtractZip(fileInfo.FullName, unLoadAttachmentsPath);
				}
				catch (Exception ex)
				{
					Logger.Error(ex.Message, ex);
				}
		}

		/// <summary>
		/// Unpacks one archive into the attachments folder after checking where every entry would
		/// land. The parameter called emailPath is the archive's path.
		/// </summary>
		private void ExtractZip(string emailPath, string unLoadAttachmentsPath)
		{
			using (var zip = new Zip())
			{
				zip.UnlockComponent("CHILKAT_UNLOCK_CODE");
				// Code page 65001 is UTF-8, so entry names are decoded as UTF-8 and non-ASCII file
				// names keep their form.
				zip.OemCodePage = 65001;

				if (zip.OpenZip(emailPath) == false)
					throw new Exception(zip.LastErrorText);

				// The trailing separator makes the prefix test compare whole directory names. With
				// base C:\tmp\a\, an entry resolving to C:\tmp\ab\x.txt fails StartsWith, whereas
				// a base of C:\tmp\a would accept it.
				string basePath = Path.GetFullPath(unLoadAttachmentsPath);
				if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
					basePath += Path.DirectorySeparatorChar;

				int entriesCount = zip.NumEntries;
				// Every entry is checked before anything is written. One entry whose resolved path
				// leaves the folder, for example a name starting with ..\, aborts the whole
				// archive with nothing extracted.
				for (int i = 0; i < entriesCount; i++)
				{
					ZipEntry entry = zip.GetEntryByIndex(i);
					if (entry == null)
						continue;
					string targetPath = Path.GetFullPath(Path.Combine(basePath, entry.FileName));
					if (!targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
					{
						// The archive is closed before throwing; the using block disposes the
						// object in every case.
						zip.CloseZip();
						throw new Exception(String.Format("Элемент архива \"{0}\" указывает за пределы каталога распаковки.", entry.FileName));
					}
				}

				// Unzip reports failure as -1; any other return value counts as success.
				if (zip.Unzip(unLoadAttachmentsPath) == -1)
					throw new Exception(zip.LastErrorText);

				zip.CloseZip();
			}
		}

		/// <summary>
		/// Формирует ответы об ознакомлении.
		/// </summary>
		public void ParseReadReply()
		{
			// HttpTransport is fixed to true here, unlike ParseReply, where it follows the
			// transport of the answer.
			Collision = new CollisionInfo
			{
				CollisionType = CollisionType.None,
				CollisionUsers = _collisionUsers,
				ChiefFio = _chief.Name,
				HttpTransport = true
			};

			// The chief's «Дело» user is checked first. A missing user, or one with DELETED == 1,
			// is reported as ArmIdentityFailed.
			var user = ((USER_CL_Entity) _iDeloApi.Load(new USER_CL_Ref(_chief.UserId)));
			string errorText;
			try
			{
				if (user == null)
				{
					errorText = String.Format("Пользователь с идентификатором \"{0}\" был удален из системы \"Дело\".", _chief.UserId);
					Collision.CollisionType = CollisionType.ArmIdentityFailed;
					Collision.ErrorText = errorText;
					throw new Exception(errorText);
				}
				if (user.DELETED == 1)
				{
					errorText = String.Format("Пользователь \"{0}\" был заблокирован в системе \"Дело\".", user.SURNAME_PATRON);
					Collision.CollisionType = CollisionType.ArmIdentityFailed;
					Collision.ErrorText = errorText;
					throw new Exception(errorText);
				}
				// The event type picks the kind of card. Resolution projects and initiative
				// resolutions load a document card (DOC_RC). Visas and signatures load a project
				// card (PRJ_RC). Forwards load either, according to ForwardType. Any other event
				// type leaves _entity null and ends in NotFoundObject.
				_entity = null;
				switch (_parcel.NotifyItem.EventType)
				{
					case EventType.ResProject:
					case EventType.InitiativeResolutionDocument:
						_entity = _iDeloApi.Load(new DOC_RC_Ref(_parcel.NotifyItem.Event.EntityIsn));
						break;
					case EventType.Visa:
					case EventType.Sign:
						_entity = _iDeloApi.Load(new PRJ_RC_Ref(_parcel.NotifyItem.Event.EntityIsn));
						break;
					case EventType.Forward:
						if (_parcel.NotifyItem.Event.ForwardType == ForwardType.Project)
							_entity = _iDeloApi.Load(new PRJ_RC_Ref(_parcel.NotifyItem.Event.EntityIsn));
						else
							_entity = _iDeloApi.Load(new DOC_RC_Ref(_parcel.NotifyItem.Event.EntityIsn));
						break;
				}

				if (_entity == null)
				{
					// The message calls the missing object РК for resolution events and РКПД for
					// every other event type.
					errorText = String.Format("Не найден (возможно удален) объект «{0}», поэтому невозможно обработать информацию из АРМа руководителя, связанную с этим объектом.\r\nИдентификатор не найденного объекта: {1}",
						_parcel.NotifyItem.EventType == EventType.ResProject || _parcel.NotifyItem.EventType == EventType.InitiativeResolutionDocument ? "РК" : "РКПД",
						_parcel.NotifyItem.Event.EntityIsn);
					Collision.CollisionType = CollisionType.NotFoundObject;
					Collision.ErrorText = errorText;
					throw new Exception(errorText);
				}

				// A sub-entity is loaded only when the request names one. For a Forward it is
				// loaded only when the forward concerns a resolution.
				if (_parcel.NotifyItem.Event.SubEntityIsn != 0)
				{
					_subEntity = null;
					switch (_parcel.NotifyItem.EventType)
					{
						case EventType.ResProject:
						case EventType.InitiativeResolutionDocument:
							_subEntity = _iDeloApi.Load(new RESOLUTION_Ref(_parcel.NotifyItem.Event.SubEntityIsn));
							break;
						case EventType.Visa:
						case EventType.Sign:
							_subEntity = _iDeloApi.Load(new PRJ_VISA_SIGN_Ref(_parcel.NotifyItem.Event.SubEntityIsn));
							break;
						case EventType.Forward:
							if (_parcel.NotifyItem.Event.ForwardType == ForwardType.Resolution)
								_subEntity = _iDeloApi.Load(new RESOLUTION_Ref(_parcel.NotifyItem.Event.SubEntityIsn));
							break;
					}
				}

				// Only resolution events, and events whose ForwardType is Resolution, require the
				// sub-entity here. Other events continue even when none was loaded.
				if (_subEntity == null && (_parcel.NotifyItem.EventType == EventType.ResProject || _parcel.NotifyItem.EventType == EventType.InitiativeResolutionDocument || _parcel.NotifyItem.Event.ForwardType == ForwardType.Resolution))
				{
					errorText = String.Format("Не найден (возможно удален) объект «{0}», поэтому невозможно обработать информацию из АРМа руководителя, связанную с этим объектом.\r\nИдентификатор не найденного объекта: {1}",
						_parcel.NotifyItem.EventType == EventType.ResProject || _parcel.NotifyItem.EventType == EventType.InitiativeResolutionDocument ?
						"проект резолюции" : _parcel.NotifyItem.EventType == EventType.Sign ? "направление на подпись" : "направление на визирование",
						_parcel.NotifyItem.Event.SubEntityIsn);
					Collision.CollisionType = CollisionType.NotFoundObject;
					Collision.ErrorText = errorText;
					throw new Exception(errorText);
				}

				// Reached only after all checks have passed. MarkEntityRead itself does nothing
				// when the chief has no department or an empty Due.
				MarkEntityRead();
			}
			catch (Exception ex)
			{
				// Every failure, including those from MarkEntityRead, ends here and is not
				// rethrown. The caller must read Collision, whose type stays None for errors that
				// no check classified.
				Logger.Error(ex.Message, ex);
				Collision.ParentEmailFrom = _chief.Email;
			}
		}

		/// <summary>
		/// Marks as read every item in the chief's cabinet folders that points at the entity. When
		/// the sub-entity has the matching type, only items for that resolution or visa/sign row
		/// are marked. Each item is marked by its own impersonated script run as the chief, and the
		/// item type chooses the command.
		/// </summary>
		private void MarkEntityRead()
		{
			if (_chief.Department == null || String.IsNullOrEmpty(_chief.Department.Due))
				return;

			// The cabinet comes from the department found by the chief's Due, and its folders are
			// searched one at a time.
			var chiefDepartment = DeloApiHelper.GetDepartmentByDue(_iDeloApi, _chief.Department.Due);

			var cabinet = (CABINET_Entity) _iDeloApi.Load(chiefDepartment.CABINET_Ref);
			List<FOLDER_Entity> folders = cabinet.FOLDER_List;

			bool isProject = _entity is PRJ_RC_Entity;
			// Projects pass a fixed kind value, while documents pass their own KIND_DOC. The cast
			// requires _entity to be a DOC_RC_Entity whenever it is not a project card.
			int kindDoc = isProject ? 7 : (int)((DOC_RC_Entity)_entity).KIND_DOC;
			foreach (FOLDER_Entity folder in folders)
			{
				IList folderItems = null;
				if (isProject)
				{
					// Items are filtered by folder and project ISN. The visa/sign criterion is
					// added only when _subEntity is a PRJ_VISA_SIGN_Entity, so without one every
					// item of that project in the folder is marked.
					var searchArgsItem = new SearchArguments {Result = "PRJ_FOLDER_ITEM"};
					searchArgsItem.AppendCriterion("PRJ_FOLDER_ITEM.PRJ_FOLDER_ITEM.ISN_FOLDER", folder.ISN_FOLDER.ToString());
					searchArgsItem.AppendCriterion("PRJ_FOLDER_ITEM.PRJ_FOLDER_ITEM.ISN_PRJ", _parcel.NotifyItem.Event.EntityIsn.ToString());
					if (_subEntity is PRJ_VISA_SIGN_Entity)
						searchArgsItem.AppendCriterion("PRJ_FOLDER_ITEM.PRJ_FOLDER_ITEM.ISN_PRJ_VISA_SIGN", ((PRJ_VISA_SIGN_Entity)_subEntity).ISN_PRJ_VISA_SIGN.ToString());

					folderItems = _iDeloApi.Search(ref searchArgsItem);
				}
				else
				{
					// Same filtering for document cards. The resolution criterion is added only
					// when _subEntity is a RESOLUTION_Entity.
					var searchArgsItem = new SearchArguments {Result = "DOC_FOLDER_ITEM"};
					searchArgsItem.AppendCriterion("DOC_FOLDER_ITEM.DOC_FOLDER_ITEM.ISN_FOLDER", folder.ISN_FOLDER.ToString());
					searchArgsItem.AppendCriterion("DOC_FOLDER_ITEM.DOC_FOLDER_ITEM.ISN_DOC", _parcel.NotifyItem.Event.EntityIsn.ToString());
					if (_subEntity is RESOLUTION_Entity)
						searchArgsItem.AppendCriterion("DOC_FOLDER_ITEM.DOC_FOLDER_ITEM.ISN_RESOLUTION", ((RESOLUTION_Entity)_subEntity).ISN_RESOLUTION.ToString());

					folderItems = _iDeloApi.Search(ref searchArgsItem);
				}

				foreach (var folderItem in folderItems)
				{
					// The delegate captures folderItem and the values computed above. It does not
					// run here but inside _iDeloApi.ExecuteImpersonated, under the chief's user id
					// passed to ExecuteScript.
					Action script = delegate
				   {
					   var args = new CmdArguments {{"KindDocValue", kindDoc}, {"EntityIsnValue", _parcel.NotifyItem.Event.EntityIsn}, {"SubEntityIsnValue", _parcel.NotifyItem.Event.SubEntityIsn}, {"isProject", isProject}};
					   // The search result type decides the command: document folder items use
					   // MarkingDocFolderItemRead, and anything else is cast to a project folder
					   // item.
					   if (folderItem is DOC_FOLDER_ITEM_Entity)
					   {
						   var item = (DOC_FOLDER_ITEM_Entity)folderItem;
						   args.Add("FolderItemIsn", item.ISN_DOC_FOLDER_ITEM);
						   WorkContext.Current.Head.Execute("MarkingDocFolderItemRead", args);
					   }
					   else
					   {
						   var item = (PRJ_FOLDER_ITEM_Entity)folderItem;
						   args.Add("FolderItemIsn", item.ISN_PRJ_FOLDER_ITEM);
						   WorkContext.Current.Head.Execute("MarkingPrjFolderItemRead", args);
					   }
				   };
					// Each item gets its own ExecuteScript call. A SqlException is therefore
					// retried per item, and a final failure stops the remaining items and folders.
					ExecuteScript(script, _chief.UserId);
				}
			}
		}

		/// <summary>
		/// Retries the impersonated call up to 10 times, on SqlException only. The error is logged
		/// on the tenth failure and then rethrown to the caller. Any other exception goes
		/// straight to the caller.
		/// </summary>
		private void ExecuteScript(Action script, int userId)
		{
			// The delegate travels in the parameters under the key $script. The same collection is
			// passed by ref on every attempt.
			CmdArguments parameters = new CmdArguments {{"$script", script}};
			int attempt = 0;
			while (attempt < 10)
			{
				try
				{
					_iDeloApi.ExecuteImpersonated("ExecuteScript", ref parameters, userId);
				}
				catch (SqlException ex)
				{
					attempt++;
					if (attempt == 10)
					{
						Logger.Error(ex.Message, ex);
						throw;
					}
					continue;
				}
				// Reached only when the call returns normally. Example: two SqlExceptions followed
				// by a success make three calls, with no error logged.
				break;
			}
		}

		/// <summary>
		/// Разбор ответов. 
		/// Выполнение разобранных ответов. 
		/// Возвращает список оповещений, которые необходимо разослать.
		/// </summary>
		public List<NotifyItem> ParseReply(string inputFileName, bool isEmail)
		{
			// HttpTransport is true when the answer arrived as a folder rather than as an .eml
			// file.
			Collision = new CollisionInfo
			{
				CollisionType = CollisionType.None,
				CollisionUsers = _collisionUsers,
				ChiefFio = _chief.Name,
				HttpTransport = !isEmail
			};

			// For e-mail, a new folder named by a fresh Guid under the temp directory receives the
			// attachments. Over HTTP, inputFileName already is the unpacked folder and is used in
			// place.
			string unLoadAttachmentsPath = isEmail ? Path.Combine(SettingsHelper.GetTmpDir(_settings), Guid.NewGuid().ToString()) : inputFileName;
			if (isEmail)
				Directory.CreateDirectory(unLoadAttachmentsPath);

			// Stays null for PROCESS_FORWARD, and also when the error handled by the last catch
			// below came before an action method returned. Callers must accept a null result.
			List<NotifyItem> notificationList = null;
			// Only the catch blocks change this flag; the finally block uses it to decide whether
			// the folder is deleted.
			bool deleteDirectory = true;

			try
			{
				// Выгрузить вложения.
				if (isEmail)
					ExtractEmailAttachments(inputFileName, unLoadAttachmentsPath);
				// Logs each unpacked file. Errors here, in the extraction above and in loading the
				// user just below are outside the inner try: they reach the caller without a
				// Collision entry, and the finally block still deletes the folder.
				Common.Utils.Foreach(new DirectoryInfo(unLoadAttachmentsPath).GetFiles(), fInfo => SettingsHelper.WriteInfoLog(_settings, this, Logger, _logDic, "Выгружен файл: {0}", fInfo.FullName));

				// Прочитать информацию Операции.
				USER_CL_Entity user = (USER_CL_Entity)_iDeloApi.Load(new USER_CL_Ref(_chief.UserId));
				try
				{
					string errorText;
					if (user == null)
					{
						errorText = String.Format("Пользователь с идентификатором \"{0}\" был удален из системы \"Дело\".", _chief.UserId);
						Collision.CollisionType = CollisionType.ArmIdentityFailed;
						Collision.ErrorText = errorText;
						throw new Exception(errorText);
					}
					if (user.DELETED == 1)
					{
						errorText = String.Format("Пользователь \"{0}\" был заблокирован в системе \"Дело\".", user.SURNAME_PATRON);
						Collision.CollisionType = CollisionType.ArmIdentityFailed;
						Collision.ErrorText = errorText;
						throw new Exception(errorText);
					}
					// Operation.xml must exist in the folder root. Its Action drives both the
					// event type comparison and the switch below.
					Operation operation = GetOperation(unLoadAttachmentsPath);

					// Сравниваем тип события сообщения-ответа с типом события в запросе.
					if (_parcel.NotifyItem.EventType != EventHelper.ActionTypeToEventType(operation.Action))
					{
						// An answer to a different kind of request is refused as BadInfo, and the
						// text names both event types.
						errorText = String.Format("Тип события сообщения-ответа \"{0}\" не совпадает с типом события в запросе \"{1}\".", EventHelper.GetDisplayName(EventHelper.ActionTypeToEventType(operation.Action)), EventHelper.GetDisplayName(_parcel.NotifyItem.EventType));
						Collision.CollisionType = CollisionType.BadInfo;
						Collision.ErrorText = errorText;
						throw new Exception(errorText);
					}

					// Получить запись объекта аппарата, по которому формируется ответ.
					_entity = _parcel.NotifyItem.EventType == EventType.ResProject || _parcel.NotifyItem.EventType == EventType.InitiativeResolutionDocument ?
						_iDeloApi.Load(new DOC_RC_Ref(_parcel.NotifyItem.Event.EntityIsn)) :
						_iDeloApi.Load(new PRJ_RC_Ref(_parcel.NotifyItem.Event.EntityIsn));

					// Resolution events load a document card and every other event loads a project
					// card. A missing card is reported as NotFoundObject.
					if (_entity == null)
					{
						errorText = String.Format("Не найден (возможно удален) объект «{0}», поэтому невозможно обработать информацию из АРМа руководителя, связанную с этим объектом.\r\nИдентификатор не найденного объекта: {1}",
							_parcel.NotifyItem.EventType == EventType.ResProject || _parcel.NotifyItem.EventType == EventType.InitiativeResolutionDocument ? "РК" : "РКПД",
							_parcel.NotifyItem.Event.EntityIsn);
						Collision.CollisionType = CollisionType.NotFoundObject;
						Collision.ErrorText = errorText;
						throw new Exception(errorText);
					}

					// _subEntity is reassigned only when the request names one. For a resolution
					// project request with SubEntityIsn 0, it keeps its earlier value, which is
					// null on a fresh helper, and ResolutionProject then creates a new project.
					if (_parcel.NotifyItem.Event.SubEntityIsn != 0)
						_subEntity = _parcel.NotifyItem.EventType == EventType.ResProject || _parcel.NotifyItem.EventType == EventType.InitiativeResolutionDocument ?
							(EntityBase)_iDeloApi.Load(new RESOLUTION_Ref(_parcel.NotifyItem.Event.SubEntityIsn)) :
							(EntityBase)_iDeloApi.Load(new PRJ_VISA_SIGN_Ref(_parcel.NotifyItem.Event.SubEntityIsn));

					// The sub-entity is required when the request named one, or for any event
					// other than the resolution ones. Example: ResProject with SubEntityIsn 0 and
					// a null _subEntity passes, while Sign with SubEntityIsn 0 on a fresh helper
					// fails as NotFoundObject.
					if (_subEntity == null && (_parcel.NotifyItem.Event.SubEntityIsn != 0 || (_parcel.NotifyItem.EventType != EventType.ResProject && _parcel.NotifyItem.EventType != EventType.InitiativeResolutionDocument)))
					{
						errorText = String.Format("Не найден (возможно удален) объект «{0}», поэтому невозможно обработать информацию из АРМа руководителя, связанную с этим объектом.\r\nИдентификатор не найденного объекта: {1}",
							_parcel.NotifyItem.EventType == EventType.ResProject ?
							"проект резолюции" : _parcel.NotifyItem.EventType == EventType.Sign ? "направление на подпись" : "направление на визирование",
							_parcel.NotifyItem.Event.SubEntityIsn);
						Collision.CollisionType = CollisionType.NotFoundObject;
						Collision.ErrorText = errorText;
						throw new Exception(errorText);
					}

					List<Chief> chiefs;
					// The NHibernate session stays open for the whole action, which runs inside
					// this using block with an EventsHelper built from the list of all chiefs.
					using (var session = NHibernateHelper.OpenSession())
					{
						chiefs = new UserRepository().GetChiefs(null, null, null, null, false, session).ToList();
						var eventsHelper = new EventsHelper(_iDeloApi, _settings.InstallDate, _settings, chiefs, _entity, _subEntity, _logDic);

						switch (operation.Action)
						{
							case ActionType.PROCESS_RES_PROJECT:
								// True when the chief has at least one worker whose Id differs
								// from the chief's own Id. It changes both the executor
								// requirement and makeResolution in ResolutionProject.
								bool hasWorkers = _chief.Workers.Count(w => w.Id != _chief.Id) > 0;
								notificationList = this.ResolutionProject(operation, unLoadAttachmentsPath, user, hasWorkers, eventsHelper);
								break;
							case ActionType.PROCESS_VISA:
								// A visa answer must carry a visa type. A sign answer needs none,
								// because VisaSign derives the type from IsSign.
								if (operation.Visa.VisaType == null)
								{
									errorText = "Для события \"Визирование\" не указан тип визы";
									Collision.CollisionType = CollisionType.BadInfo;
									Collision.ErrorText = errorText;
									throw new Exception(errorText);
								}

								// DoNotMoveSignedDocuments becomes the reserve-folder flag passed
								// to SET_PRJ_VISA_SIGN.
								notificationList = this.VisaSign(operation, unLoadAttachmentsPath, user, _chief != null && _chief.DoNotMoveSignedDocuments, eventsHelper);
								break;
							case ActionType.PROCESS_SIGN:
								notificationList = this.VisaSign(operation, unLoadAttachmentsPath, user, _chief != null && _chief.DoNotMoveSignedDocuments, eventsHelper);
								break;
							case ActionType.PROCESS_REPLY:
								notificationList = SetReply(operation, user, eventsHelper);
								break;
							case ActionType.PROCESS_FORWARD:
								// Forward answers are accepted but do nothing here, so
								// notificationList stays null.
								break;
						}
					}
					// Logged only when the chosen action returned without throwing.
					SettingsHelper.WriteInfoLog(_settings, this, Logger, _logDic, "Действие \"{0}\" успешно выполнено", ActionTypeHelper.GetDisplayName(operation.Action));
				}
				catch (InvalidOperationException exInvalidOperation)
				{
					// Keeps the folder and fills the collision with the source path (the .eml for
					// e-mail, the folder for HTTP), the sender, the event type and the sub-entity
					// ISN, then rethrows.
					deleteDirectory = false;
					Logger.Error(exInvalidOperation.Message, exInvalidOperation);
					Collision.ParentEmailPath = isEmail ? inputFileName : unLoadAttachmentsPath;
					Collision.ParentEmailFrom = _chief.Email;
					Collision.EventType = _parcel.NotifyItem.EventType;
					Collision.IsnSubEntity = _parcel.NotifyItem.Event.SubEntityIsn;
					// A type already set by a validation check is kept. Only None is turned into
					// ExecActionError, so a specific reason and its text are not overwritten.
					if (Collision.CollisionType == CollisionType.None)
					{
						SettingsHelper.WriteErrorLog(_settings, this, Logger, _logDic, "Ошибка выполнения операции:\r\n{0}", exInvalidOperation, exInvalidOperation);
						Collision.CollisionType = CollisionType.ExecActionError;
						Collision.ErrorText = String.Format("Ошибка выполнения операции:\r\n{0}", exInvalidOperation.Message);
					}

					// The structured warning records the collision type, the collision users'
					// e-mail addresses, the text and the workflow id.
					SettingsHelper.WriteWarningLog(_settings, this, Logger, new Dictionary<string, object>
					{
						{
							"CollisionType", Collision.CollisionType.ToString()
						},
						{
							"Email", string.Join(", ", Collision.CollisionUsers.GetEmailCollisionWorkers())
						},
						{
							"ErrorText", Collision.ErrorText
						},
						{
							"WorkflowInstanceId", _workflowInstanceId.ToString()
						}
					});
					throw;
				}
				catch (SqlException exSql)
				{
					// Handled like InvalidOperationException: the folder is kept, the collision is
					// filled and the exception is rethrown. When it comes from ExecuteScript, all
					// ten attempts have already failed.
					deleteDirectory = false;
					Logger.Error(exSql.Message, exSql);
					Collision.ParentEmailPath = isEmail ? inputFileName : unLoadAttachmentsPath;
					Collision.ParentEmailFrom = _chief.Email;
					Collision.EventType = _parcel.NotifyItem.EventType;
					Collision.IsnSubEntity = _parcel.NotifyItem.Event.SubEntityIsn;
					if (Collision.CollisionType == CollisionType.None)
					{
						SettingsHelper.WriteErrorLog(_settings, this, Logger, _logDic, "Ошибка выполнения операции:\r\n{0}", exSql, exSql);
						Collision.CollisionType = CollisionType.ExecActionError;
						Collision.ErrorText = String.Format("Ошибка выполнения операции:\r\n{0}", exSql.Message);
					}

					SettingsHelper.WriteWarningLog(_settings, this, Logger, new Dictionary<string, object>
					{
						{
							"CollisionType", Collision.CollisionType.ToString()
						},
						{
							"Email", string.Join(", ", Collision.CollisionUsers.GetEmailCollisionWorkers())
						},
						{
							"ErrorText", Collision.ErrorText
						},
						{
							"WorkflowInstanceId", _workflowInstanceId.ToString()
						}
					});
					throw;
				}
				catch (Exception ex)
				{
					// The unpacked directory of an HTTP reply is the collision's; it is kept.
					deleteDirectory = isEmail;
					// Unlike the two handlers above, this one does not rethrow. The method goes on
					// to return notificationList, and the caller learns of the failure only
					// through Collision.
					Logger.Error(ex.Message, ex);
					Collision.ParentEmailPath = isEmail ? inputFileName : unLoadAttachmentsPath;
					Collision.ParentEmailFrom = _chief.Email;
					Collision.EventType = _parcel.NotifyItem.EventType;
					Collision.IsnSubEntity = _parcel.NotifyItem.Event.SubEntityIsn;
					if (Collision.CollisionType == CollisionType.None)
					{
						SettingsHelper.WriteErrorLog(_settings, this, Logger, _logDic, "Ошибка выполнения операции:\r\n{0}", ex, ex);
						Collision.CollisionType = CollisionType.ExecActionError;
						Collision.ErrorText = String.Format("Ошибка выполнения операции:\r\n{0}", ex.Message);
					}

					SettingsHelper.WriteWarningLog(_settings, this, Logger, new Dictionary<string, object>
					{
						{
							"CollisionType", Collision.CollisionType.ToString()
						},
						{
							"Email", string.Join(", ", Collision.CollisionUsers.GetEmailCollisionWorkers())
						},
						{
							"ErrorText", Collision.ErrorText
						},
						{
							"WorkflowInstanceId", _workflowInstanceId.ToString()
						}
					});
				}
			}
			finally
			{
				// In the HTTP case this deletes the caller's input directory too, unless an
				// error set deleteDirectory to false.
				if (deleteDirectory)
					Common.Utils.DeleteDirectory(unLoadAttachmentsPath, true);
			}
			// Reports how many notifications will be sent, with null reported as 0.
			Logger.Debug("Forwarding notifications: " + (notificationList == null ? 0 : notificationList.Count));
			return notificationList;
		}

		/// <summary>
		/// Records a chief's reply to an existing resolution. It checks that the chief's department
		/// is still valid, loads the resolution named by operation.Reply.ResolutionId, and writes
		/// the reply in one transaction as the answering user. It returns a single finishing
		/// ResProject notice with Control set.
		/// </summary>
		private List<NotifyItem> SetReply(Operation operation, USER_CL_Entity user, EventsHelper eventsHelper)
		{
		    var requestAuthorDep = DeloApiHelper.GetDepartment(_chief, _iDeloApi);
		    Logger.Debug("requestAuthorDep: " + requestAuthorDep);
		    if (requestAuthorDep == null || (requestAuthorDep).DELETED == 1)
		    {
		        Collision.CollisionType = CollisionType.BadInfo;
		        Collision.ErrorText = "Должностное лицо (автор проекта резолюции) было удалено из Справочника подразделений.";
		        throw new Exception(Collision.ErrorText);
		    }
		    // The resolution is loaded outside the script and captured by it. CreateReply only
		    // reads its REPLY_List.
		    var resolution = (RESOLUTION_Entity) _iDeloApi.Load(new RESOLUTION_Ref(operation.Reply.ResolutionId));
            Action script = delegate
			{
				// The transaction is opened on WorkContext.Current.Head inside the script. Every
				// error rolls back and rethrows, so ExecuteScript sees a SqlException and can
				// retry with a fresh transaction.
				WorkContext.Current.Head.BeginDbTran();
				try
				{
                    CreateReply(requestAuthorDep, operation, resolution);
					WorkContext.Current.Head.Commit();
				}
				catch (System.Data.SqlClient.SqlException)
				{
					WorkContext.Current.Head.Rollback();
					throw;
				}
				catch (Exception ex)
				{
					Logger.Error(ex.Message, ex);
					WorkContext.Current.Head.Rollback();
					throw;
				}
			};
			this.ExecuteScript(script, user.ISN_LCLASSIF);
			// Reloads the sub-entity chosen in ParseReply so the event below reflects the
			// committed reply. This requires _subEntity to be non-null.
			_subEntity = _iDeloApi.Load(_subEntity.Ref);

		    var res = new List<NotifyItem>();

			// The finishing event always has type ResProject and control on, whatever the reply's
			// status.
			UserEvent forwardUserEvent = eventsHelper.CreateUserEvent(EventType.ResProject, _subEntity, _entity, null, true, false, false, null, null, false);
			// Links the event to the original request: the parcel's ParentId when set, otherwise
			// the parcel's own identifier key.
			forwardUserEvent.ParentKey = _parcel.ParentId == Guid.Empty ? _parcel.ParcelIdentifier.Key : _parcel.ParentId.ToString();
			forwardUserEvent.Read = _parcel != null && _parcel.Read;
			forwardUserEvent.Title = _subject + " Server:Finished";

			res.Add(new NotifyItem
			{
				Chief = _chief,
				ChiefUserId = user.ISN_LCLASSIF,
				Completed = false,
				Control = true,
                EventType = EventType.ResProject,
				Event = forwardUserEvent,
				CollisionUsers = _chief.GetCollisionUsers(),
			});

			return res;
		}

		/// <summary>
		/// Applies a chief's answer to a resolution project. All checks run first, and each failure
		/// sets Collision to BadInfo or AlreadyExecute and throws. One impersonated script then
		/// creates the project if none exists, loads attachments, edits an existing project and
		/// runs RETURN_RES_PROJ in a single transaction. Afterwards it writes an optional protocol
		/// entry, unlinks the chief's user folders, and returns the executor forwards plus a
		/// finishing notice.
		/// </summary>
		private List<NotifyItem> ResolutionProject(Operation operation, string unLoadAttachmentsPath, USER_CL_Entity user, bool hasWorkers, EventsHelper eventsHelper)
		{
			// Only executors with a non-empty Id count. Example: executors with Ids "15" and ""
			// give executorsCount 1.
			var executorsCount = operation.ResProject.Executor.Count(e => !String.IsNullOrEmpty(e.Id));
			Logger.Debug("executorsCount: " + executorsCount);
			// With no assistants and no identified executor, the answer is refused as BadInfo.
			if (!hasWorkers && executorsCount == 0)
			{
				Collision.CollisionType = CollisionType.BadInfo;
				Collision.ErrorText = "Руководитель работает без помощников. В резолюции должен быть указан хотя бы один исполнитель.";
				throw new Exception(Collision.ErrorText);
			}

			var requestAuthorDep = DeloApiHelper.GetDepartment(_chief, _iDeloApi);
			Logger.Debug("requestAuthorDep: " + requestAuthorDep);
			if (requestAuthorDep == null || requestAuthorDep.DELETED == 1)
			{
				Collision.CollisionType = CollisionType.BadInfo;
				Collision.ErrorText = "Должностное лицо (автор проекта резолюции) было удалено из Справочника подразделений.";
				throw new Exception(Collision.ErrorText);
			}

            // For an existing project, its author must still be the chief's current department. A
            // new project takes the chief's department as author, so the check cannot fail.
            var authorDep = _subEntity == null ? requestAuthorDep : (DEPARTMENT_Entity)_iDeloApi.Load(((RESOLUTION_Entity)_subEntity).AUTHOR_Ref);
			Logger.Debug("authorDep: " + authorDep);
			if (authorDep.DUE != requestAuthorDep.DUE)
			{
				Collision.CollisionType = CollisionType.BadInfo;
				Collision.ErrorText = "Автор проекта резолюции был изменен.";
				throw new Exception(Collision.ErrorText);
			}

			// Each executor Id is parsed as an int and looked up, and two executors with the same
			// Id make ToDictionary throw. A null department counts as physically deleted and
			// DELETED == 1 as logically deleted. All such executors are listed in one BadInfo
			// text, one line each.
			var depsDict = operation.ResProject.Executor != null ? operation.ResProject.Executor
				.ToDictionary(executor => executor.Id, executor => DeloApiHelper.GetDepartmentById(_iDeloApi, int.Parse(executor.Id)))
				: new Dictionary<string, DEPARTMENT_Entity>();

			string[] deletedIds = depsDict.Where(executor => executor.Value == null).Select(executor => executor.Key).ToArray();
			string[] deletedSurnames = depsDict.Where(executor => executor.Value != null && executor.Value.DELETED == 1).Select(executor => executor.Value)
				.Select(executorDep => executorDep.SURNAME).ToArray();

			if (deletedIds.Any() || deletedSurnames.Any())
			{
				var builder = new StringBuilder();
				foreach (string id in deletedIds)
				{
					builder.AppendLine($"Должностное лицо c идентификатором \"{id}\" не может быть назначено в качестве исполнителя резолюции, так как было физически удалено из Справочника подразделений.");
				}

				foreach (string surname in deletedSurnames)
				{
					builder.AppendLine($"Должностное лицо \"{surname}\" не может быть назначено в качестве исполнителя резолюции, так как было логически удалено из Справочника подразделений.");
				}

				Collision.CollisionType = CollisionType.BadInfo;
				Collision.ErrorText = builder.ToString();
				throw new Exception(Collision.ErrorText);
			}

			// Text longer than 2000 characters is refused; null text passes.
			if (operation.ResProject.Text != null && operation.ResProject.Text.Length > 2000)
			{
				Collision.CollisionType = CollisionType.BadInfo;
				Collision.ErrorText = "Длина текста проекта резолюции превышает 2000 символов.";
				throw new Exception(Collision.ErrorText);
			}

			Logger.Debug("operation.ResProject.Deadline: " + operation.ResProject.Deadline);
			// A deadline converted to local time must not precede the card date, and must not
			// precede an existing project's resolution date. Example: a card dated the 10th with a
			// deadline on the 9th fails, while a deadline on the 10th passes because only a
			// strictly earlier one is refused.
			if (operation.ResProject.Deadline != null)
			{
				if (operation.ResProject.Deadline.Value.ToLocalTime() < ((DOC_RC_Entity)_entity).DOC_DATE)
				{
					Collision.CollisionType = CollisionType.BadInfo;
					Collision.ErrorText = "Плановая дата исполнения резолюции должна быть больше даты РК.";
					throw new Exception(Collision.ErrorText);
				}

				DateTime? resolutionDate = _subEntity == null ? (DateTime?)null : ((RESOLUTION_Entity)_subEntity).RESOLUTION_DATE;
				if (resolutionDate != null)
				{
					if (operation.ResProject.Deadline.Value < resolutionDate.Value)
					{
						Collision.CollisionType = CollisionType.BadInfo;
						Collision.ErrorText = "Плановая дата исполнения резолюции должна быть больше даты резолюции.";
						throw new Exception(Collision.ErrorText);
					}
				}
			}

			// A SEND_DATE on the existing project is reported as AlreadyExecute with empty text.
			// AddResolutionProject and EditResolutionProject set that date when a resolution is
			// approved.
			if (_subEntity != null)
			{
				DateTime? resultDate = ((RESOLUTION_Entity)_subEntity).SEND_DATE;
				Logger.Debug("((RESOLUTION_Entity)_subEntity).SEND_DATE: " + resultDate);
				if (resultDate.HasValue && resultDate.HasValue)
				{
					Collision.CollisionType = CollisionType.AlreadyExecute;
					Collision.ErrorText = string.Empty;
					throw new Exception(Collision.CollisionType.ToString());
				}
			}

			// Attachment names ending in COMMENT.WAV or COMMENT.PNG, compared upper-cased, count
			// as comments.
			bool containsComments = false;
			if (operation.File != null)
			{
				if (operation.File.Any(fileOperation => fileOperation != null
					&& fileOperation.AttachmentName != null
					&& (fileOperation.AttachmentName.ToUpper().EndsWith("COMMENT.WAV") || fileOperation.AttachmentName.ToUpper().EndsWith("COMMENT.PNG"))))
					containsComments = true;
			}

			Logger.Debug("containsComments: " + containsComments);

			// Executors without an Id are free-text names. They prevent approval and end up as
			// "Необходимо уточнить исполнителя" lines in the note.
			IList<Executor> executorsForComment = null;
			if (operation.ResProject.Executor != null)
				executorsForComment = operation.ResProject.Executor.Where(e => String.IsNullOrEmpty(e.Id)).ToList();

			Logger.Debug("executorsForComment: " + executorsForComment);

			// makeResolution decides whether the project is sent as an approved resolution. It
			// requires no free-text executors, and when the chief has assistants it also requires
			// a real executor and no comment attachments. Example: assistants present, executor Id
			// 15, no free-text executor and a COMMENT.WAV attached gives false, so the project
			// stays a project.
			bool makeResolution = ((!hasWorkers || (executorsCount > 0)) && (executorsForComment == null || executorsForComment.Count == 0) && (!hasWorkers || !containsComments));
			Logger.Debug("Make resolution: " + makeResolution);
            // Control is on when a controller is named. A deadline without a controller also turns
            // control on and makes the chief's department, looked up by the chief's Id, the
            // controller. If that lookup fails, the controller stays empty, and
            // EditResolutionProject then clears the control state.
            string controller = operation.ResProject.Controller;
		    bool control = !String.IsNullOrEmpty(controller);
		    if (!control && operation.ResProject.Deadline != null)
		    {
                control = true;
                if (String.IsNullOrEmpty(controller))
                {
                    var chiefDep = DeloApiHelper.GetDepartmentById(_iDeloApi, _chief.Id);
                    if (chiefDep != null)
                        controller = chiefDep.DUE;
                }
            }

		    // For chiefs with document-based folders, the user folders that currently hold the
		    // document are collected now and unlinked after the script.
		    List<UFOLDER_Entity> folders = _chief.UseFolders && _chief.FolderBase == FolderBase.Document ? DeloApiHelper.GetDocumentUFolders(_iDeloApi, DeloApiHelper.GetDocumentUfolderRefs(_iDeloApi, _parcel.NotifyItem.Event.EntityIsn.ToString()), _chief) : null;

			// Runs as the answering user in one transaction. A project is created only when none
			// was loaded, and it is loaded again inside the script so that the attachments and
			// RETURN_RES_PROJ see it. The edit runs only for a project that existed before,
			// because creation already sets every field.
			Action script = delegate
			{
				WorkContext.Current.Head.BeginDbTran();
				try
				{
					bool editExisting = true;
					if (_subEntity == null)
					{
                        int resIsn = CreateResolutionProject(authorDep, operation, _parcel.NotifyItem.Event.EntityIsn, makeResolution, executorsForComment, control, controller);
						_subEntity = EntityHelper.Load<RESOLUTION_Entity>(new RESOLUTION_Ref(resIsn));
						editExisting = false;
					}
				    AttachmentHelper attachmentHelper = new AttachmentHelper(_entity, _subEntity, _chief, _settings, _logDic);
				    attachmentHelper.LoadAttachments(operation, unLoadAttachmentsPath, makeResolution);

					if (editExisting)
					{
						var resolution = (RESOLUTION_Entity) _subEntity;
						string dueAuthor = requestAuthorDep.DUE;
						// Executors, the deadline converted to local time, the category and the
						// text (with LF turned into CRLF) are taken from operation.ResProject for
						// EDIT_RESOLUTION. An empty category Id becomes null.
						var reply = operation.ResProject.Executor == null
							? new List<DicItem>()
							: operation.ResProject.Executor.Select(
								executor => new DicItem {Id = executor.Id.ToString(CultureInfo.InvariantCulture), Value = "", Responsible = executor.Responsible}).ToList();
						var deadline = operation.ResProject.Deadline == null ? operation.ResProject.Deadline : operation.ResProject.Deadline.Value.ToLocalTime();
						int? isnCateory = operation.ResProject.Category == null || String.IsNullOrEmpty(operation.ResProject.Category.Id) ? null : (int?)int.Parse(operation.ResProject.Category.Id);

						EditResolutionProject(resolution, dueAuthor, reply, deadline, isnCateory, (operation.ResProject.Text ?? "").Replace("\n", "\r\n"), makeResolution, executorsForComment, control, controller);
					}
					// Both a new and an edited project go through RETURN_RES_PROJ before the
					// commit.
					ConfirmResolutionProject((RESOLUTION_Entity)_subEntity);
					WorkContext.Current.Head.Commit();
				}
				catch (System.Data.SqlClient.SqlException)
				{
					WorkContext.Current.Head.Rollback();
					throw;
				}
				catch (Exception ex)
				{
					Logger.Error(ex.Message, ex);
					WorkContext.Current.Head.Rollback();
					throw;
				}
			};
			this.ExecuteScript(script, user.ISN_LCLASSIF);
			// Reload after the commit. For a new project, _subEntity was set inside the script, so
			// this reads the stored record.
			_subEntity = _iDeloApi.Load(_subEntity.Ref);

		    if (_settings.WriteTasksProtocol)
		    {
		        // Uses BAS for an approved resolution and PRJ for an edited project. The text
		        // quotes the request's SubEntityIsn, which is 0 when the project was created here.
		        ProtocolHelper.WriteProt(_iDeloApi, "R", "I", "I", user.ISN_LCLASSIF, makeResolution ? "BAS" : "PRJ", _parcel.NotifyItem.Event.SubEntityIsn, "МКР (" + ((Chief)_chief).Surname + "). " + (makeResolution ? "Резолюция утверждена." : "Отредактирован проект резолюции") + " " + _parcel.NotifyItem.Event.SubEntityIsn);
		    }

		    // Removes the document from the chief's user folders found before the script.
		    if (folders != null)
				DeloApiHelper.DeleteUfoldersRef(_iDeloApi, _entity, folders, _settings);

			// Forwards to executors are built only for an approved resolution.
			var notificationResult = this.PrepareForwards(operation, user, makeResolution);

			UserEvent forwardUserEvent = eventsHelper.CreateUserEvent(EventType.ResProject, _subEntity, _entity, null, control, false, false, null, null, false);
		    forwardUserEvent.ParentKey = _parcel.ParentId == Guid.Empty ? _parcel.ParcelIdentifier.Key : _parcel.ParentId.ToString();
			forwardUserEvent.Read = _parcel != null && _parcel.Read;
			forwardUserEvent.Title = _subject + " Server:Finished";

			// The finishing notice is added after the forwards. It carries the control flag
			// computed above and the user folders that were unlinked.
			notificationResult.Add(new NotifyItem
			{
				Chief = _chief,
				ChiefUserId = user.ISN_LCLASSIF,
				Completed = false,
				Control = control,
				EventType = EventType.ResProject,
				Event = forwardUserEvent,
				CollisionUsers = _chief.GetCollisionUsers(),
				UserFolders = folders == null ? null : folders.Select(f => f.ToUserFolder()).ToList(),
			});

			return notificationResult;
		}

		/// <summary>
		/// For an approved resolution, builds one Forward notification per executor Id that belongs
		/// to a registered chief who asks for forwards or resolutions and passes ChiefHelper
		/// validation. Executors that fail validation, or lack an incoming folder when document
		/// folders are used, are skipped with a log entry rather than failing the answer. For
		/// document-folder chiefs it also puts the document into that chief's incoming user folder
		/// directly in the database.
		/// </summary>
		private List<NotifyItem> PrepareForwards(Operation operation, USER_CL_Entity user, bool makeResolution)
		{
			var notificationList = new List<NotifyItem>();
			var doc = _entity as DOC_RC_Entity;
			var prj = _entity as PRJ_RC_Entity;

			if (makeResolution)
			{
				var repository = new UserRepository();
				using (var session = NHibernateHelper.OpenSession())
				{
					// Executors with a null Id are skipped here.
					foreach (var executor in operation.ResProject.Executor.Where(e => e.Id != null))
					{
						Logger.Debug("Executor: " + executor.Value + " (" + executor.Id + ")");
						var chief = repository.GetChiefById(int.Parse(executor.Id), session);
						if (chief != null)
						{
							if (chief.SendResolutionForwards == ResolutionForwards.Forwards || chief.SendResolutionForwards == ResolutionForwards.Resolutions)
							{
								Logger.Debug("Chief (forward): " + chief.Name);
								var chiefHelper = new ChiefHelper(_iDeloApi);
								if (!chiefHelper.Validate(chief, EventType.Forward))
								{
									string errors = string.Join("\r\n", chiefHelper.Errors.ToArray());
									Logger.Error(errors);
									continue;
								}

								Logger.Debug("Sending forward to chief: " + chief.Name);

								List<UserFolder> folders = null;
								if (chief.UseFolders && chief.FolderBase == FolderBase.Document)
								{
									// The first user folder of type Incoming is used. Without one,
									// that executor gets no forward at all.
									var folder = DeloApiHelper.GetUserFolders(_iDeloApi, chief)
										.Select(f => f.ToUserFolder()).FirstOrDefault(f => f.FolderType == FolderType.Incoming);
									if (folder != null)
									{
										folders = new List<UserFolder> {folder};
									}
									else
									{
										Logger.Debug("Не найдено папки для входящих документов у руководителя " + chief.Name);
										continue;
									}
                                    // A connection string without a Provider= prefix is given
                                    // SQLOLEDB. The sql flag then decides how COUNT(*) is read: as
                                    // Int32 for SQLOLEDB and as decimal for any other provider.
                                    string connectionString = _settings.DBConnectionString;
									if (!connectionString.StartsWith("Provider="))
										connectionString = "Provider=SQLOLEDB;" + connectionString;
									bool sql = connectionString.StartsWith("Provider=SQLOLEDB");
									using (var connection = new OleDbConnection(connectionString))
									{
										connection.Open();
										// Serializable isolation keeps the checked range locked
										// until the commit, so the count and the following insert
										// or update see the same state.
										using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
										{
											using (var cmd = connection.CreateCommand())
											{
												cmd.Transaction = transaction;
												try
												{
													// OleDb parameters are positional. Their names are
													// ignored and the order of Add calls must match the
													// ? placeholders, which is why the UPDATE adds the
													// date parameter first.
													cmd.CommandText = "SELECT COUNT(*) FROM REF_UFOLDER WHERE ISN_REF_UFOLDER=? AND ISN_REF_DOC=?";
													cmd.Parameters.AddWithValue("@folderIsn", folder.Id);
													cmd.Parameters.AddWithValue("@docIsn", _parcel.NotifyItem.Event.EntityIsn);
													decimal docExists = new decimal(0);
													using (var reader = cmd.ExecuteReader())
													{
														if (reader.Read())
														{
															docExists = sql ? reader.GetInt32(0) : reader.GetDecimal(0);
														}
													}

													var parameter = new OleDbParameter
													{
														DbType = DbType.DateTime,
														Value = DateTime.Now
													};
													cmd.Parameters.Clear();
													// Insert or update: with no row yet, the folder link
													// is inserted with the document's KIND_DOC and the
													// current time; an existing row only has its
													// CREATE_DATE refreshed. Both branches need _entity
													// to be a document card.
													if (docExists == new decimal(0))
													{
														cmd.CommandText = "INSERT INTO REF_UFOLDER (ISN_REF_UFOLDER, ISN_REF_DOC, KIND_DOC, CREATE_DATE) VALUES (?, ?, ?, ?)";
														cmd.Parameters.AddWithValue("@folderIsn", folder.Id);
														cmd.Parameters.AddWithValue("@docIsn", _parcel.NotifyItem.Event.EntityIsn);
														cmd.Parameters.AddWithValue("@kindDoc", (int)(_entity as DOC_RC_Entity).KIND_DOC);
														cmd.Parameters.Add(parameter);
													}
													else
													{
														cmd.CommandText = "UPDATE REF_UFOLDER SET CREATE_DATE=? WHERE ISN_REF_UFOLDER=? AND ISN_REF_DOC=? AND KIND_DOC=?";
														cmd.Parameters.Add(parameter);
														cmd.Parameters.AddWithValue("@folderIsn", folder.Id);
														cmd.Parameters.AddWithValue("@docIsn", _parcel.NotifyItem.Event.EntityIsn);
														cmd.Parameters.AddWithValue("@kindDoc", (int)(_entity as DOC_RC_Entity).KIND_DOC);
													}
													cmd.ExecuteNonQuery();
												}
												catch (Exception ex)
												{
													// Command errors are only logged. The transaction is
													// still committed and the forward is still sent.
													Logger.Error(ex.Message, ex);
												}
											}
											transaction.Commit();
										}
									}
								}

                                // The forward event describes the resolution from this answer,
                                // authored by the answering user and placed in the executor
                                // chief's department.
                                var department = DeloApiHelper.GetDepartment(chief, _iDeloApi);
								var userEvent = new UserEvent
								{
									EventDate = DateTime.Now,
									RCEntity = _entity,
									SubEntity = _subEntity,
									Author = user,
									UserDepartment = department,
									EntityIsn = _parcel.NotifyItem.Event.EntityIsn,
									EntityNum = doc == null ? prj.FREE_NUM : doc.FREE_NUM,
									SubEntityIsn = _parcel.NotifyItem.Event.SubEntityIsn,
									ForwardType = ForwardType.Resolution,
								};
								// If the answering user is one of the executor chief's workers,
								// only that worker receives collisions; otherwise the executor
								// chief's usual collision users do.
								var worker = userEvent.Author == null ? null : chief.Workers.FirstOrDefault(w => w.Id == userEvent.Author.ISN_LCLASSIF);
								var notifyItem = new NotifyItem
								{
									Chief = chief,
									ChiefUserId = chiefHelper.ChiefUser.ISN_LCLASSIF,
									CollisionUsers = worker == null ? chief.GetCollisionUsers() : new List<User> {worker.ToUser()},
									EventType = EventType.Forward,
									Event = userEvent,
									Completed = false,
									UserFolders = folders,
									Finished = userEvent.Finished,
									Control = userEvent.Control
								};
								notificationList.Add(notifyItem);
							}
						}
					}
				}
			}
			return notificationList;
		}

	    /// <summary>
	    /// Returns every resolution attached to the document card, found by ISN_REF_DOC.
	    /// </summary>
	    private IEnumerable<RESOLUTION_Entity> LoadResolutions(DOC_RC_Entity doc)
		{
			var searchArguments = new SearchArguments { Result = "RESOLUTION" };
			searchArguments.AppendCriterion("RESOLUTION.RESOLUTION.ISN_REF_DOC", doc.ISN_DOC.ToString(CultureInfo.InvariantCulture));
			return _iDeloApi.Search(ref searchArguments).Cast<RESOLUTION_Entity>();
		}

		/// <summary>
		/// Called inside the ResolutionProject script. It repeats the executor and text checks
		/// through DeloApiHelperScript, chooses a parent resolution, creates the project with
		/// ADD_RESOLUTION and returns the new ISN.
		/// </summary>
		private int CreateResolutionProject(DEPARTMENT_Entity chiefDepartment, Operation operation, int isnRс, bool makeResolution, IEnumerable<Executor> executorsForComment, bool control, string controller)
		{
			var depsDict = operation.ResProject.Executor != null ? operation.ResProject.Executor
				.ToDictionary(executor => executor.Id, executor => DeloApiHelperScript.GetDepartmentById(int.Parse(executor.Id)))
				: new Dictionary<string, DEPARTMENT_Entity>();

			string[] deletedIds = depsDict.Where(executor => executor.Value == null).Select(executor => executor.Key).ToArray();
			string[] deletedSurnames = depsDict.Where(executor => executor.Value != null && executor.Value.DELETED == 1).Select(executor => executor.Value)
				.Select(executorDep => executorDep.SURNAME).ToArray();

			if (deletedIds.Any() || deletedSurnames.Any())
			{
				var builder = new StringBuilder();
				foreach (string id in deletedIds)
				{
					builder.AppendLine($"Должностное лицо c идентификатором \"{id}\" не может быть назначено в качестве исполнителя резолюции, так как было физически удалено из Справочника подразделений.");
				}

				foreach (string surname in deletedSurnames)
				{
					builder.AppendLine($"Должностное лицо \"{surname}\" не может быть назначено в качестве исполнителя резолюции, так как было логически удалено из Справочника подразделений.");
				}

				Collision.CollisionType = CollisionType.BadInfo;
				Collision.ErrorText = builder.ToString();
				throw new Exception(Collision.ErrorText);
			}

			if (operation.ResProject.Text != null && operation.ResProject.Text.Length > 2000)
			{
				Collision.CollisionType = CollisionType.BadInfo;
				Collision.ErrorText = "Длина текста резолюции превышает 2000 символов.";
				throw new Exception(Collision.ErrorText);
			}

			//Выяснение - начальная ли к создаваемой резолюции была вызвана CreateResolutionProject.
			int parentId = operation.InitiativeResolution.ParentId == 0 ? operation.InitiativeResolution.ResProject.ParentId : operation.InitiativeResolution.ParentId;

			if (parentId == 0)
			{
				DOC_RC_Entity rc = (DOC_RC_Entity)_iDeloApi.Load(new DOC_RC_Ref(isnRс));
				if (rc != null)
				{
					var resolutions = LoadResolutions(rc);
					RESOLUTION_Entity parentResolution = null;

					//Ищем подходящую родительскую резолюцию.
					var resolutionsList = resolutions.ToList();
					// The parent is the first resolution, in search order, that lists the chief's
					// department among its executors and has no child resolution by that
					// department yet. Example: resolution 100 has executor D and a child by D,
					// while 200 has executor D and none, so parentId becomes 200.
					foreach (RESOLUTION_Entity res in resolutionsList)
					{
						foreach (REPLY_Entity reply in res.REPLY_List)
						{
							if (reply.DUE == chiefDepartment.DUE)
							{
								RESOLUTION_Entity nextLvl = resolutionsList.FirstOrDefault(r => r.ISN_PARENT_RESOLUTION == res.ISN_RESOLUTION && r.AUTHOR_Ref.DUE == reply.DUE);
								if (nextLvl == null)
								{
									parentResolution = res;
									break;
								}
							}
						}
						// With no match, parentId stays 0 and AddResolutionProject creates the
						// project without a parent.
						if (parentResolution != null)
						{
							parentId = parentResolution.ISN_RESOLUTION;
							break;
						}
					}
				}
			}

			Logger.Debug("Resolution parent ID: " + parentId);
            // The created project takes its executors, deadline, category and text from
            // InitiativeResolution.ResProject (operation.ResProject in an answer without InitiativeResolution).
            return AddResolutionProject(isnRс, parentId, chiefDepartment.DUE, operation.InitiativeResolution.ResProject.Executor == null ? new List<DicItem>() : operation.InitiativeResolution.ResProject.Executor.Select(
                executor => new DicItem {Id = executor.Id.ToString(CultureInfo.InvariantCulture), Value = "", Responsible = executor.Responsible}).ToList(), operation.InitiativeResolution.ResProject.Deadline == null ? operation.InitiativeResolution.ResProject.Deadline : operation.InitiativeResolution.ResProject.Deadline.Value.ToLocalTime(),
                operation.InitiativeResolution.ResProject.Category == null || String.IsNullOrEmpty(operation.InitiativeResolution.ResProject.Category.Id) ? null : (int?)int.Parse(operation.InitiativeResolution.ResProject.Category.Id),
				(operation.InitiativeResolution.ResProject.Text ?? "").Replace("\n", "\r\n"),
				makeResolution,
				executorsForComment,
                control,
                controller);
		}

		/// <summary>
		/// Finds the resolution's reply row whose DUE equals the chief's department. A chief who is
		/// not an executor of that resolution is refused as BadInfo. The text, date and status from
		/// the answer then go to set_reply for that row.
		/// </summary>
		private void CreateReply(DEPARTMENT_Entity chiefDepartment, Operation operation, RESOLUTION_Entity resolution)
		{
			var reply = resolution.REPLY_List.FirstOrDefault(r => r.DUE == chiefDepartment.DUE);

			if (reply == null)
			{
				var builder = new StringBuilder();
				builder.AppendLine($"Должностное лицо \"{chiefDepartment.CLASSIF_NAME}\" не найдено среди исполнителей резолюции.");

				Collision.CollisionType = CollisionType.BadInfo;
				Collision.ErrorText = builder.ToString();
				throw new Exception(Collision.ErrorText);
			}

            CreateReplyForResolution(reply.ISN_REPLY, operation.Reply.Text, operation.Reply.ReplyDate, operation.Reply.StatusId);
		}

        private static void CreateReplyForResolution(int repId, string text, DateTime date, int status)
        {
            // The arguments map directly onto the set_reply command. A SqlException is logged and
            // rethrown so the script rolls back and ExecuteScript can retry.
            var args = new CmdArguments {{"an_isn_reply", repId}, {"as_reply_text", text}, {"ad_reply_date", date}, {"an_status_reply", status}, {"an_cab", null}};
            try
            {
                WorkContext.Current.Head.Execute("set_reply", args);
            }
            catch (SqlException e)
            {
                Logger.Error(e.Message, e);
                throw;
            }
        }

        #region AddResolutionProject

		/// <summary>
		/// Builds the ADD_RESOLUTION arguments for a new project and returns the ISN that the
		/// command writes back.
		/// </summary>
		private static int AddResolutionProject(int isnRc, int parentId, string dueAuthor, IEnumerable<DicItem> replyList, DateTime? date, int? isnCategory, string text, bool makeResolution, IEnumerable<Executor> executorsForComment, bool control, string controller)
		{
			// The note holds only free-text executors, each on its own CRLF-prefixed line.
			// Example: A and B give "\r\nНеобходимо уточнить исполнителя: A\r\nНеобходимо уточнить
			// исполнителя: B".
			string note = "";
			if (executorsForComment != null)
			{
				if (string.IsNullOrEmpty(note))
				{
					note = "";
				}
				note = executorsForComment.Aggregate(note, (current, executor) => current + "\r\nНеобходимо уточнить исполнителя: " + executor.Value);
			}

			// The control state is 1 when control is on and null otherwise. A parentId of 0
			// becomes null, so the project has no parent.
			int? controlState = null;
			if (control)
				controlState = 1;

			int? parentResId = null;
			if (parentId != 0)
				parentResId = parentId;

            // Executor Ids are joined with | for as_rep_isns, and the responsible ones separately.
            // Example: 12 and 34, with only 34 responsible, give "12|34" and "34"; with no
            // responsible executor the second value is null.
            var replyIds = replyList.Select(dep => dep.Id).ToList();
		    var res = replyList.Where(r => r.Responsible).Select(dep => dep.Id).ToList();
			// Dates are passed as yyyyMMdd strings. ad_send_date is set to the current time, with
			// seconds, only for an approved resolution; a later answer to this project is then
			// reported as AlreadyExecute.
			var args = new CmdArguments
				{
					{"an_isn_resolution", 0},
					{"an_kind_resolution", 1},
					{"an_isn_ref_doc", isnRc},
					{"an_isn_parent_resolution", parentResId},
					{"an_isn_author", dueAuthor},
					{"as_item_number", null},
					{"as_resolution_text", text},
					{"an_isn_category", isnCategory},
                    {"an_conf", 0},
					{"ad_resolution_date", DateTime.Now.ToString("yyyyMMdd")},
				    {"ad_send_date", makeResolution ? DateTime.Now.ToString("yyyyMMdd HH:mm:ss") : null},
					{"an_notify_author", 1},
					{"ad_plan_date", date.HasValue ? date.Value.ToString("yyyyMMdd") : null},
					{"ad_interim_date", null},
					{"ad_fact_date", null},
				    {"as_due_controller", controller},
					{"an_control_state", controlState},
					{"as_summary", null},
					{"an_cascade_control", null},
					{"an_control_duty", null},
					{"as_resume", null},
					{"an_left_resolution", 0},
					{"an_cycle", "0"},
					{"as_note", note},
					{"as_rep_isns", String.Join("|", replyIds.ToArray())},
					{"as_rep_responsible_isns", res.Count == 0 ? null : String.Join("|", res.ToArray())},
					{"an_cab", null},
					{"an_is_project", 1}
				};
			try
			{
				WorkContext.Current.Head.Execute("ADD_RESOLUTION", args);
			}
			catch (SqlException ex)
			{
				Logger.Error(ex.Message, ex);
				throw;
			}

			// The command writes the new ISN into the same entry that was passed in as 0, and
			// Convert.ToInt32 reads it back.
			var resIsn = Convert.ToInt32(args["an_isn_resolution"]);
			return resIsn;
		}

	    #endregion

        /// <summary>
        ///   Обработка результатов визирования и подписания.
        /// </summary>
        private List<NotifyItem> VisaSign(Operation operation, string unLoadAttachmentsPath, USER_CL_Entity user, bool doNotMoveDocument, EventsHelper eventsHelper)
        {
            Logger.Debug("Entity: " + _entity + "; subentity: " + _subEntity);
            Logger.Debug("Operation.Action: " + operation.Action);
            Logger.Debug("Operation.Visa: " + operation.Visa);
            Logger.Debug("Operation.Sign: " + operation.Sign);

            //Читает текст визы и тип действия.
            string visaSignTypeId = operation.Action == ActionType.PROCESS_VISA
                ? operation.Visa.VisaType.Id
                : (operation.Sign.IsSign ? "1" : "2");

            // A visa uses the visa type Id from the answer. A signature maps IsSign to "1" and a
            // refusal to "2", and that value is later parsed to an int for SET_PRJ_VISA_SIGN.
            Logger.Debug("visaSignTypeId: " + visaSignTypeId);

            string visaSignText = operation.Action == ActionType.PROCESS_VISA ? operation.Visa.Comment : operation.Sign.Comment;
            Logger.Debug("visaSignText: " + visaSignText);

            if (visaSignText == null)
                visaSignText = "";

            // The checks run in this order and stop at the first failure: type present, text
            // within 2000 characters, date not before the project date, visa type still in
            // VISA_TYPE_CL, row not yet answered, CURRENT_FLAG equal to 1, and PRJ_STAGE below 7.
            if (string.IsNullOrEmpty(visaSignTypeId))
            {
                Collision.CollisionType = CollisionType.ExecActionError;
                Collision.ErrorText = operation.Action == ActionType.PROCESS_VISA ? "Вид визы не определен." : "Вид подписи не определен.";
                throw new Exception(Collision.ErrorText);
            }

            if (visaSignText.Length > 2000)
            {
                Collision.CollisionType = CollisionType.BadInfo;
                Collision.ErrorText = String.Format("Длина текста {0} превышает 2000 символов.", operation.Action == ActionType.PROCESS_VISA ? "визы" : "подписи");
                throw new Exception(Collision.ErrorText);
            }

            // The date from the answer is converted to local time before it is compared and
            // stored.
            var visaSignDate = operation.Action == ActionType.PROCESS_VISA ? operation.Visa.SignDate.ToLocalTime() : operation.Sign.SignDate.ToLocalTime();

            Logger.Debug("visaSignDate: " + visaSignDate);
            if (visaSignDate < ((PRJ_RC_Entity)_entity).PRJ_DATE)
            {
                Collision.CollisionType = CollisionType.BadInfo;
                Collision.ErrorText = String.Format("Дата {0} должна быть больше даты проекта.", operation.Action == ActionType.PROCESS_VISA ? "визирования" : "подписания");
                throw new Exception(Collision.ErrorText);
            }

            // Only visa types are looked up in a classifier; sign types are not checked.
            bool visaSignTypeExist = operation.Action != ActionType.PROCESS_VISA || DeloApiHelper.IsClassifItemExistInBd(_iDeloApi, "VISA_TYPE_CL", visaSignTypeId);
            Logger.Debug("visaSignTypeExist: " + visaSignTypeExist);
            if (!visaSignTypeExist)
            {
                Collision.CollisionType = CollisionType.ExecActionError;
                Collision.ErrorText = operation.Action == ActionType.PROCESS_VISA ? "Выбранный вид визы был удален из системы." : "Выбранный вид подписи был удален из системы.";
                throw new Exception(Collision.CollisionType.ToString());
            }

            Logger.Debug("((PRJ_VISA_SIGN_Entity)_subEntity).REP_DATE: " + ((PRJ_VISA_SIGN_Entity)_subEntity).REP_DATE);
            // A REP_DATE already set on the visa/sign row is reported as AlreadyExecute with empty
            // text.
            if (((PRJ_VISA_SIGN_Entity)_subEntity).REP_DATE.HasValue)
            {
                Collision.CollisionType = CollisionType.AlreadyExecute;
                Collision.ErrorText = string.Empty;
                throw new Exception(Collision.CollisionType.ToString());
            }

            Logger.Debug("((PRJ_RC_Entity)_entity).CURRENT_FLAG: " + ((PRJ_RC_Entity)_entity).CURRENT_FLAG);
            if (((PRJ_RC_Entity)_entity).CURRENT_FLAG != 1)
            {
                Collision.CollisionType = CollisionType.NotActual;
                Collision.ErrorText = string.Empty;
                throw new Exception(Collision.CollisionType.ToString());
            }

            Logger.Debug("((PRJ_RC_Entity)_entity).PRJ_STAGE: " + ((PRJ_RC_Entity)_entity).PRJ_STAGE);
            if (((PRJ_RC_Entity)_entity).PRJ_STAGE >= 7)
            {
                Collision.CollisionType = CollisionType.NotActual;
                Collision.ErrorText = String.Format("Статус РКПД не позволяет выполнить операцию {0}.", operation.Action == ActionType.PROCESS_VISA ? "визирования" : "подписания");
                throw new Exception(Collision.ErrorText);
            }

            List<UFOLDER_Entity> folders = _chief.UseFolders && _chief.FolderBase == FolderBase.Document ?
                DeloApiHelper.GetDocumentUFolders(_iDeloApi, DeloApiHelper.GetDocumentUfolderRefs(_iDeloApi, _parcel.NotifyItem.Event.EntityIsn.ToString(CultureInfo.InvariantCulture)), _chief) : null;
            Logger.Debug("Folders (to delete): " + (folders == null ? 0 : folders.Count));

            // Attachments are loaded and the visa or signature is recorded in one transaction as
            // the answering user. Any error rolls back and rethrows, so ExecuteScript can retry.
            Action script = delegate
                                {
                                    WorkContext.Current.Head.BeginDbTran();
                                    try
                                    {
                                        //Загружает вложения.
                                        AttachmentHelper attachmentHelper = new AttachmentHelper(_entity, _subEntity, _chief, _settings, _logDic);
                                        attachmentHelper.LoadAttachments(operation, unLoadAttachmentsPath, false);
                                        // Calls the static overload with the request's visa/sign
                                        // ISN and the parsed type.
                                        VisaSign(_parcel.NotifyItem.Event.SubEntityIsn, int.Parse(visaSignTypeId), visaSignText, visaSignDate, doNotMoveDocument);
                                        WorkContext.Current.Head.Commit();
                                    }
                                    catch (System.Data.SqlClient.SqlException)
                                    {
                                        WorkContext.Current.Head.Rollback();
                                        throw;
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error(ex.Message, ex);
                                        WorkContext.Current.Head.Rollback();
                                        throw;
                                    }
                                };
            this.ExecuteScript(script, user.ISN_LCLASSIF);

		    if (_settings.WriteTasksProtocol)
		    {
                // The protocol reads Подписано only for type "1". A visa always reads
                // Завизировано, whatever its type.
                if (operation.Action == ActionType.PROCESS_SIGN)
                    ProtocolHelper.WriteProt(_iDeloApi, "P", "U", "I", user.ISN_LCLASSIF, "SGR", _parcel.NotifyItem.Event.EntityIsn, "МКР (" + ((Chief)_chief).Surname + "). " + (visaSignTypeId == "1" ? "Подписано" : " Не подписано") + " (" + _parcel.NotifyItem.Event.EntityIsn + ")");
		        else
                    ProtocolHelper.WriteProt(_iDeloApi, "P", "U", "I", user.ISN_LCLASSIF, "VSR", _parcel.NotifyItem.Event.EntityIsn, "МКР (" + ((Chief)_chief).Surname + "). Завизировано (" + _parcel.NotifyItem.Event.EntityIsn + ")");
		    }

            if (folders != null)
                DeloApiHelper.DeleteUfoldersRef(_iDeloApi, _entity, folders, _settings);

            // The notice's event type follows the action, and Finished is true, unlike the
            // resolution notices.
            var notificationType = EventType.Sign;
            if (operation.Action == ActionType.PROCESS_VISA)
                notificationType = EventType.Visa;

            _subEntity = _iDeloApi.Load(_subEntity.Ref);
            UserEvent forwardUserEvent = eventsHelper.CreateUserEvent(notificationType, _subEntity, _entity, null, false, false, false, null, null, false);
			forwardUserEvent.ParentKey = _parcel.ParentId == Guid.Empty ? _parcel.ParcelIdentifier.Key : _parcel.ParentId.ToString();
			forwardUserEvent.Read = _parcel != null && _parcel.Read;
            forwardUserEvent.Title = _subject + " Server:Finished";

            return new List<NotifyItem>
                   {
                       new NotifyItem
                           {
                               Chief = _chief,
                               ChiefUserId = user.ISN_LCLASSIF,
                               Completed = false,
                               Control = false,
                               EventType = notificationType,
                               Finished = true,
                               Event = forwardUserEvent,
                               CollisionUsers = _chief.GetCollisionUsers(),
                               UserFolders = folders == null ? null : folders.Select(f => f.ToUserFolder()).ToList(),
                           }
                   };
        }

        /// <summary>
        /// Wraps SET_PRJ_VISA_SIGN. The date is sent with seconds, and a true doNotMoveDocument
        /// sends reserve-folder flag 1.
        /// </summary>
        private static void VisaSign(int isnPrjVisaSign, int visaSignType, string text, DateTime visaSignDate, bool doNotMoveDocument)
        {
            var args = new CmdArguments
            {
                {"an_isn_prj_visa_sign", isnPrjVisaSign},
                {"an_sign_visa_type", visaSignType},
                {"as_rep_text", text},
                {"ad_rep_date", visaSignDate.ToString("yyyyMMdd HH:mm:ss")},
                {"an_reserve_folder_flag", doNotMoveDocument ? 1 : 0}
            };
            try
            {
                WorkContext.Current.Head.Execute("SET_PRJ_VISA_SIGN", args);
            }
            catch (SqlException ex)
            {
                Logger.Error(ex.Message, ex);
                throw;
            }
        }

        #region EditResolutionProject

        /// <summary>
        /// Rewrites an existing project through EDIT_RESOLUTION. Fields that the answer does not
        /// carry (fact date, summary, resume, execution status, control duty) are kept from the
        /// loaded record, while the control state, interim date and note are recomputed.
        /// </summary>
        private static void EditResolutionProject(RESOLUTION_Entity resolutionObj, string dueAuthor, IEnumerable<DicItem> replyList, DateTime? date, int? isnCategory, string text, bool makeResolution
           , IEnumerable<Executor> executorsForComment, bool control, string controller)
        {
            Logger.Debug("RESOLUTION_Entity: " + resolutionObj);
            Logger.Debug("ISN Category: " + isnCategory);

            var replyIds = replyList.Select(dep => dep.Id).ToList();
		    var res = replyList.Where(r => r.Responsible).Select(dep => dep.Id).ToList();

			// With a fact date, the control state is kept. With no plan date yet, a new deadline
			// turns a null or 0 state into 1. With a plan date, dropping the deadline turns state
			// 1 into 0. Otherwise the old state stays. Example: PLAN_DATE set, CONTROL_STATE 1 and
			// no deadline in the answer give 0.
			int? controlState;
			if (resolutionObj.FACT_DATE != null)
				controlState = resolutionObj.CONTROL_STATE;
			else if (resolutionObj.PLAN_DATE == null)
				controlState = date != null && (resolutionObj.CONTROL_STATE == null || resolutionObj.CONTROL_STATE == 0) ? 1 : resolutionObj.CONTROL_STATE;
			else
				controlState = date != null || resolutionObj.CONTROL_STATE != 1 ? resolutionObj.CONTROL_STATE : 0;

			string dueController = resolutionObj.DUE_CONTROLLER;
		    // Control from the answer forces state 1 and replaces the controller when one is
		    // given. Without any controller, the state is cleared to null, overriding every case
		    // above.
		    if (control)
		    {
		        controlState = 1;
                if (!String.IsNullOrEmpty(controller))
                    dueController = controller;
		    }
		    if (String.IsNullOrEmpty(dueController))
		        controlState = null;

			// The interim date is clipped to the new deadline and dropped when either date is
			// missing. Example: interim on the 20th with a deadline on the 15th gives the 15th,
			// while interim on the 10th keeps the 10th.
			DateTime? interimDate = resolutionObj.INTERIM_DATE != null && date != null
							? resolutionObj.INTERIM_DATE <= date
								  ? resolutionObj.INTERIM_DATE
								  : date
							: null;

			// Free-text executor lines are appended to the existing note, so each edit that names
			// such executors adds more lines.
			string note = resolutionObj.NOTE;
			if (executorsForComment != null)
			{
				if (string.IsNullOrEmpty(note))
				{
					note = "";
				}
				note = executorsForComment.Aggregate(note, (current, executor) => current + "\r\nНеобходимо уточнить исполнителя: " + executor.Value);
			}

			// An existing SEND_DATE is kept; otherwise the send date becomes the current time only
			// for an approved resolution. Unlike AddResolutionProject, the responsible list is
			// sent as an empty string, not null, when no executor is responsible.
			var args = new CmdArguments
				{
					{"a_isn_resolution", resolutionObj.ISN_RESOLUTION},
					{"a_resolution_text", text},
					{"a_note", note},
					{"a_due_author", dueAuthor},
					{"a_fact_date", resolutionObj.FACT_DATE == null ? (object) null : resolutionObj.FACT_DATE.Value.ToString("yyyyMMdd")},
					{"a_interim_date", interimDate == null ? (object) null : interimDate.Value.ToString("yyyyMMdd")},
					{"a_summary", resolutionObj.SUMMARY},
					{"a_resume", resolutionObj.RESUME},
					{"a_isn_status_exec", resolutionObj.ISN_STATUS_EXEC},
					{"a_control_duty", resolutionObj.CONTROL_DUTY_FLAG},
					{"a_isn_category", isnCategory},
					{"a_control_state", controlState},
					{"a_send_date", resolutionObj.SEND_DATE == null ? (makeResolution ? DateTime.Now.ToString("yyyyMMdd HH:mm:ss") : null) : resolutionObj.SEND_DATE.Value.ToString("yyyyMMdd HH:mm:ss")},
					{"a_plan_date", date == null ? (object) null : date.Value.ToString("yyyyMMdd")},
				    {"a_due_controller", dueController},
					{"a_rep_isns", String.Join("|", replyIds.ToArray())},
					{"a_rep_responsible_isns", String.Join("|", res.ToArray())}
				};
			try
			{
				WorkContext.Current.Head.Execute("EDIT_RESOLUTION", args);
			}
			catch (SqlException ex)
			{
				Logger.Error(ex.Message, ex);
				throw;
			}
		}

		#endregion

		/// <summary>
		/// Runs RETURN_RES_PROJ for the given resolution, which needs only its ISN.
		/// ResolutionProject calls it inside its script after the create or edit, on the same
		/// WorkContext head and before the commit.
		/// </summary>
		public static void ConfirmResolutionProject(RESOLUTION_Entity resolutionObj)
		{
			var args = new CmdArguments
				{
					{"a_isn_resolution", resolutionObj.ISN_RESOLUTION}
				};
			try
			{
				WorkContext.Current.Head.Execute("RETURN_RES_PROJ", args);
			}
			catch (SqlException ex)
			{
				Logger.Error(ex.Message, ex);
				throw;
			}
		}
	}
}
