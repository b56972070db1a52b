/*
 * Builds an exchange package, the passport, out of cards, resolutions and project cards loaded
 * through IDeloApi, and then writes it as XML or stores it through NHibernate. The constructor
 * loads the owner records, works out when each dictionary last changed, and creates the
 * ExportInfo; the resource, document and task fields are aliases of that ExportInfo's inner lists.
 * The Export overloads add Document and Task entries, reusing entries that already exist by LID.
 * ExportFileContents downloads file bodies and signatures into the exchange directory, registers
 * each as a numbered resource, and moves it into a per-entity cache. Save, SaveV11 or
 * SaveToDatabase then turn the collected data into output, so they run after the Export calls.
 */
namespace SOLDEVO.Briefcase.WF.DeloExport {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Security.Cryptography;
	using System.Linq;
	using System.Threading;
	using SOLDEVO.Briefcase.Common;
	using SOLDEVO.Briefcase.Common.DAL;
	using SOLDEVO.Briefcase.WF.Types.Events;
	using Briraria.Delo.Common;
	using Briraria.Delo.WF;
	using Briraria.Delo96.Api.Entities;
	using log4net;
	using NHibernate;
	using NHibernate.Criterion;
	using SOLDEVO.Briefcase.WF.Helpers;
	using SOLDEVO.Briefcase.Common.AdditionalTypes;
	using KIND_DOC = Briraria.Delo96.Api.Entities.KIND_DOC;

	/// <summary>
	/// Экспорт данных в формат Часного офиса.
	/// </summary>
	public partial class ExportBuilder {
		/// <summary>
		/// Shared by all instances; it records debug traces and the errors that the export steps
		/// catch and do not rethrow.
		/// </summary>
		private static readonly ILog Logger = LogManager.GetLogger(typeof(ExportBuilder));

		/// <summary>
		/// Root object that gets serialized; the three list fields below point into it, so adding
		/// to them changes the passport directly.
		/// </summary>
		private readonly ExportInfo _passport;
		/// <summary>
		/// Alias of Passport.Header.ResourceList.Resource. A new resource gets UID equal to the
		/// list count at the moment it is added, and UID 0 is the passport file itself.
		/// </summary>
		private readonly List<ResourceInfo> _resourceList;
		/// <summary>
		/// Alias of Passport.DocumentList.Document; CreateDocument and CreateProject search it by
		/// LID so that the same card is never added twice.
		/// </summary>
		private readonly List<Document> _documentList;
		/// <summary>
		/// Alias of Passport.TaskList.Task. Tasks are kept flat here and are copied under their
		/// documents only by Save or SaveToDatabase.
		/// </summary>
		private readonly List<Task> _taskList;
		/// <summary>
		/// Loaded once in the constructor; CreateContact uses its NAME as the organization short
		/// name when no organization record is available.
		/// </summary>
		private readonly DELO_OWNER_Entity _deloOwner;
		/// <summary>
		/// Stays null when the owner has an empty DUE_ORGANIZ; contacts built from the owner then
		/// fall back to the owner NAME.
		/// </summary>
		private readonly ORGANIZ_CL_Entity _ownerOrganiz;
		private readonly IDeloApi _iDeloApi;
		/// <summary>
		/// Export switches read throughout the class: symbol replacement, linked documents,
		/// additional fields, accepted link types and whether resolution files are sent.
		/// </summary>
		private readonly ExportSettings _settings;

		/// <summary>
		/// Паспорт экспорта.
		/// </summary>
		public ExportInfo Passport {
			get { return this._passport; }
		}

		public DELO_OWNER_Entity DeloOwner {
			get { return this._deloOwner; }
		}

		public ORGANIZ_CL_Entity OwnerOrganiz {
			get { return this._ownerOrganiz; }
		}

		/// <summary>
		/// When null, files and tasks are exported without any rights check. When set, each file
		/// and each resolution is checked with a server call for this user.
		/// </summary>
		public USER_CL_Entity AccessibleToWho {
			get;
			set;
		}

		/// <summary>
		/// Set by the constructor. CreateDocument and CreateProject read its folder settings, and
		/// SaveToDatabase uses its Email as the receiver of change messages.
		/// </summary>
		public Chief Chief {
			get;
			set;
		}

		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="iDeloApi"></param>
		/// <param name="passportName">Имя паспорта.</param>
		/// <param name="chief">Адресат.</param>
		/// <param name="userEvent">Событие пользователя.</param>
		/// <param name="eventType">Тип события.</param>
		/// <param name="storageId">Идентификатор сообщения в хранилище.</param>
		/// <param name="dictionaries">Справочники Частного офиса.</param>
		/// <param name="folders">Рубрикаторы Частного офиса.</param>
		public ExportBuilder(IDeloApi iDeloApi, string passportName, Chief chief, Types.Events.UserEvent userEvent , EventType eventType, string storageId, Dictionaries dictionaries, List<UserFolder> folders, ExportSettings settings, List<RegisteredUser> registeredUsers) {
			// Loads the single owner record through an empty reference. Its DUE_ORGANIZ is read
			// right after without a null check, so the load must return a record.
			this._deloOwner = (DELO_OWNER_Entity) iDeloApi.Load(new DELO_OWNER_Ref());
			this._settings = settings;

			if (!string.IsNullOrEmpty(this._deloOwner.DUE_ORGANIZ)) {
				this._ownerOrganiz = (ORGANIZ_CL_Entity) iDeloApi.Load(this._deloOwner.ORGANIZ_Ref);
			}

			// Each stamp ends up as the latest Modified time among the items of the dictionaries
			// with the matching name. It stays null when dictionaries is null, when no dictionary
			// has that name, or when all of them are empty.
			DateTime? dicLastChanged = null;
			DateTime? extraTextLastChanged = null;
			DateTime? visaLastChanged = null;
			DateTime? resolutionCatLastChanged = null;
			DateTime? execStatusLastChanged = null;
			DateTime? registerLastChanged = null;
			if (dictionaries != null) {
				// Several dictionaries may share a name. For example, if two DEPARTMENT_LIST
				// entries have latest items at 10:00 and 09:00, the first sets 10:00 and the
				// second is skipped because 09:00 <= 10:00. Empty item lists are skipped before
				// Max, which would throw on them.
				foreach (List<DicItem> items in dictionaries.Where(d => d.Name == "DEPARTMENT_LIST").Select(d => d.Item)) {
					List<DateTime> times = items.Select(i => i.Modified).ToList();
					if (times.Count == 0) continue;
					DateTime max = times.Max();
					if (dicLastChanged != null && max <= dicLastChanged) continue;
					dicLastChanged = max;
				}

				// The same maximum rule applies here and to the next three names: STTEXT_LIST,
				// VISA_TYPE, RESOLUTION_CATEGORY and STATUS_REPLY.
				foreach (List<DicItem> items in dictionaries.Where(d => d.Name == "STTEXT_LIST").Select(d => d.Item)) {
					List<DateTime> times = items.Select(i => i.Modified).ToList();
					if (times.Count == 0) continue;
					DateTime max = times.Max();
					if (extraTextLastChanged != null && max <= extraTextLastChanged) continue;
					extraTextLastChanged = max;
				}

				foreach (List<DicItem> items in dictionaries.Where(d => d.Name == "VISA_TYPE").Select(d => d.Item)) {
					List<DateTime> times = items.Select(i => i.Modified).ToList();
					if (times.Count == 0) continue;
					DateTime max = times.Max();
					if (visaLastChanged != null && max <= visaLastChanged) continue;
					visaLastChanged = max;
				}

				foreach (List<DicItem> items in dictionaries.Where(d => d.Name == "RESOLUTION_CATEGORY").Select(d => d.Item)) {
					List<DateTime> times = items.Select(i => i.Modified).ToList();
					if (times.Count == 0) continue;
					DateTime max = times.Max();
					if (resolutionCatLastChanged != null && max <= resolutionCatLastChanged) continue;
					resolutionCatLastChanged = max;
				}

				foreach (List<DicItem> items in dictionaries.Where(d => d.Name == "STATUS_REPLY").Select(d => d.Item)) {
					List<DateTime> times = items.Select(i => i.Modified).ToList();
					if (times.Count == 0) continue;
					DateTime max = times.Max();
					if (execStatusLastChanged != null && max <= execStatusLastChanged) continue;
					execStatusLastChanged = max;
				}

				// The USERS stamp is the latest Changed among the registered users. It is computed
				// only inside the dictionaries check, so null dictionaries leave it null even when
				// users are given.
				if (registeredUsers != null && registeredUsers.Count > 0) {
					registerLastChanged = registeredUsers.Select(r => r.Changed).Max();
				}

			}


			// Header = { ... } is a nested initializer: it sets properties on the Header object
			// that ExportInfo already holds rather than creating a new one. The nullable
			// controller and responsible flags default to false. Time is local time at
			// construction.
			this._passport = new ExportInfo {
				Header = {
					Time = DateTime.Now,
					Version = "1.0",
					DEPARTMENT_LIST = dicLastChanged,
					STTEXT_LIST = extraTextLastChanged,
					RESOLUTION_CATEGORY = resolutionCatLastChanged,
					STATUS_REPLY = execStatusLastChanged,
					VISA_TYPE = visaLastChanged,
					USERS = registerLastChanged
				},
				Event = new Types.Events.Event {
					EventType = eventType,
					IsnEntity = userEvent.EntityIsn,
					IsnSubEntity = userEvent.SubEntityIsn,
					Key = storageId,
					Finished = userEvent.Finished,
					ForController = userEvent.ForController ?? false,
					ForResponsible = userEvent.ForResponsible ?? false,
					Control = userEvent.Control
				},
				Dictionaries = dictionaries,
				Folders = folders,
				Users = registeredUsers
			};
			// These reads assume that ExportInfo creates the resource, document and task lists
			// itself, since they are taken and used without null checks.
			this._resourceList = _passport.Header.ResourceList.Resource;
			this._documentList = _passport.DocumentList.Document;
			this._taskList = _passport.TaskList.Task;

			this._iDeloApi = iDeloApi;
			// Adds the passport's own resource as UID 0. Save writes the XML under the name of
			// every UID 0 resource, and because this entry comes first, the next resource from
			// CreateResource gets UID 1.
			this._resourceList.Add(new ResourceInfo() { UID = 0, UniqueName = passportName });

			this.Chief = chief;
		}

		/// <summary>
		/// Maps the DAL folder type to the export folder type. Outgoing and any value not listed
		/// both map to Outgoing.
		/// </summary>
		private FolderType ToFolderType(SOLDEVO.Briefcase.Common.DAL.FolderType fType) {
			switch (fType) {
				case Common.DAL.FolderType.Forwards:
					return FolderType.Forwards;
				case Common.DAL.FolderType.Incoming:
					return FolderType.Incoming;
				case Common.DAL.FolderType.Outgoing:
				default:
					return FolderType.Outgoing;
			}
		}

		/// <summary>
		/// Экспортирует данные документа.
		/// </summary>
		/// <param name="docRc">Данные документа.</param>
		/// <param name="mainDoc">Является ли документ основным.</param>
		/// <param name="mainDocumentFolders"></param>
		/// <param name="entityIsn"></param>
		/// <param name="subEntityIsn"></param>
		/// <param name="eventType"></param>
		public void Export(DOC_RC_Entity docRc, bool mainDoc, IList<UserFolder> mainDocumentFolders, int entityIsn, int subEntityIsn, EventType eventType) {
			// Returns the new or existing Document for this card. Its LID, the ISN_DOC as text,
			// becomes the DocumentID of every task created below.
			Document doc = this.CreateDocument(docRc, mainDoc, mainDocumentFolders);

			// Поиск поручений
			var arguments = new SearchArguments {
				Result = "RESOLUTION"
			};
			// Selects the resolutions whose ISN_REF_DOC is this card. The invariant culture keeps
			// the number free of group separators.
			arguments.Criteria["RESOLUTION.RESOLUTION.ISN_REF_DOC"] = docRc.ISN_DOC.ToString(CultureInfo.InvariantCulture);

			// Each resolution goes through CreateTask, which skips resolutions already present by
			// LID. Repeated exports of the same card therefore add no duplicate tasks.
			this._iDeloApi.Search(ref arguments).Cast<RESOLUTION_Entity>().ToList().ForEach(res => this.CreateTask(res, doc.AdditionalField, doc.LID, entityIsn, subEntityIsn));
		}

		/// <summary>
		/// Экспортирует данные проекта документа.
		/// </summary>
		/// <param name="prj">Данные проекта документа.</param>
		/// <param name="mainDoc">Является ли документ основным.</param>
		/// <param name="mainDocumentFolders"></param>
		/// <param name="entityIsn"></param>
		/// <param name="subEntityIsn"></param>
		/// <param name="eventType"></param>
		/// <param name="doNotCheckVersion"></param>
		public void Export(PRJ_RC_Entity prj, bool mainDoc, IList<UserFolder> mainDocumentFolders, int entityIsn, int subEntityIsn, EventType eventType, bool doNotCheckVersion) {
			// Unless doNotCheckVersion is set, only the current version of a project (CURRENT_FLAG
			// 1) may be exported. Any other version throws the error built by AppTrace.Err.
			if (!doNotCheckVersion && prj.CURRENT_FLAG != 1) {
				throw AppTrace.Err("Недопустимо выгружать данные проекта не последней версии.");
			}

			this.CreateProject(prj, mainDoc, mainDocumentFolders, entityIsn, subEntityIsn);
		}

		/// <summary>
		/// Экспортирует файлы документов и поручений.
		/// </summary>
		/// <param name="exportDir">Путь к директории обмена.</param>
		/// <param name="cacheDir">Путь к директории с кешом скачанных файлов документов.</param>
		/// <param name="persistent">Признак того, что удалять данные кеша всегда требуется вручную.</param>
		public void ExportFileContents(string exportDir, string cacheDir, bool persistent) {
			// Only document files not marked Ignore are fetched. Each call registers one resource
			// for the body and one more for each signature.
			var docFiles = this._documentList.SelectMany(d => d.File).Where(f => !f.Ignore).ToList();
			var finalDocumentFilesIdToDelete = new List<DeloFile>();
			foreach (var f in docFiles) {
				this.CreateResource(exportDir, cacheDir, f, null, persistent);
				finalDocumentFilesIdToDelete.Add(f);
			}
			// DoNotSendResFiles skips both the resolution files and the executor reply files,
			// leaving only document files.
			if (!this._settings.DoNotSendResFiles)
			{
				// Resolution files of non-ignored tasks get no contact prefix in their names.
				var resFiles = this._taskList.Where(t => !t.Ignore).SelectMany(t => t.File).ToList();
				foreach (var f in resFiles)
				{
					this.CreateResource(exportDir, cacheDir, f, null, persistent);
					finalDocumentFilesIdToDelete.Add(f);

				}

				// Executor files are paired with their executor so that CreateResource can prefix
				// each file name with that executor's contact.
				var solFiles = from t in this._taskList
							   from e in t.Executor
							   from f in e.File
							   where !t.Ignore
							   select new { e, f };
				foreach (var j in solFiles)
				{
					this.CreateResource(exportDir, cacheDir, j.f, j.e.Contact, persistent);
					finalDocumentFilesIdToDelete.Add(j.f);
				}
			}
		}

		/// <summary>
		/// Экспортирует данные в файл обмена.
		/// </summary>
		/// <param name="exportDir">Путь к директории, в которую будет сохранён файл обмена.</param>
		public void Save(string exportDir) {
			// Rebuilds each non-ignored document's TaskList from the flat list, matched by
			// DocumentID and ordered by Weight. The list is replaced rather than appended to, so
			// calling Save twice does not duplicate tasks. Ignored documents keep whatever
			// TaskList they had.
			foreach (var doc in this._passport.DocumentList.Document.Where(doc => !doc.Ignore)) {
				doc.TaskList = new TaskList();
				doc.TaskList.Task.AddRange(this._passport.TaskList.Task.Where(t => t.DocumentID == doc.DocumentID && !t.Ignore).OrderBy(t => t.Weight));
				Logger.Debug("Document: " + doc.DocumentID + "; tasks count: " + doc.TaskList.Task.Count);
			}

			// Serializes the whole passport once for each UID 0 resource. The constructor adds
			// exactly one, so this normally writes a single file named after passportName inside
			// exportDir.
			foreach (var f in this._resourceList.Where(rs => rs.UID == 0)) {
				Serializer.SerializeToFile(this._passport, Path.Combine(exportDir, f.UniqueName));
			}
		}

		/// <summary>
		/// Экспортирует данные в файл обмена.
		/// </summary>
		/// <param name="exportDir">Путь к директории, в которую будет сохранён файл обмена.</param>
		public void SaveV11(string exportDir) {
			// Reduces the passport in place to the smaller 1.1 form. It drops dictionaries, users,
			// folders, resources and file lists, and stamps approvals, visas and task controls
			// with the version. Tasks are not regrouped under documents here, so the flat task
			// list is written as it is.
			this._passport.Header.Version = "1.1";
			this._passport.Dictionaries = null;
			this._passport.Users = null;
			this._passport.Folders = null;
			if (this._passport.Header.ResourceList != null && this._passport.Header.ResourceList.Resource != null) {
				// Clearing also removes the UID 0 passport resource, so a later Save on the same
				// builder finds no resource name to write to.
				this._passport.Header.ResourceList.Resource.Clear();
			}

			if (this._passport.DocumentList != null) {
				foreach (var doc in this._passport.DocumentList.Document) {
					if (doc.File != null) {
						doc.File.Clear();
					}

					if (doc.Approval != null) {
						foreach (var appr in doc.Approval) {
							appr._Version = "1.1";
						}
					}

					if (doc.Visa != null) {
						foreach (var v in doc.Visa) {
							v._Version = "1.1";
						}
					}
				}
			}

			if (this._passport.TaskList != null) {
				foreach (var tsk in this._passport.TaskList.Task) {
					if (tsk.Control != null) {
						tsk.Control._Version = "1.1";
					}

					if (tsk.File != null) {
						tsk.File.Clear();
					}
				}
			}

			// Always uses the fixed name Message11.xml, whatever passportName was given to the
			// constructor.
			Serializer.SerializeToFile(this._passport, Path.Combine(exportDir, "Message11.xml"));
		}

		private Document CreateDocument(DOC_RC_Entity document, bool isMainDocument, IList<UserFolder> mainDocumentFolders) {
			// LID and DocumentID are both the ISN_DOC in invariant form, for example 12345 becomes
			// "12345". Tasks and links refer to documents by this string.
			string lid = document.ISN_DOC.ToString(CultureInfo.InvariantCulture);

			Document doc = this._documentList.FirstOrDefault(d => d.LID == lid);

			// Не пытаться заполнить основной, если собраны все данные
			if (doc != null && doc.MainDocument) return doc;

			// Не пытаться заполнить второстепенные, если основной еще не был заполнен
			if (doc != null && !isMainDocument) return doc;

			// Reached in two cases: the card is new, or it exists only as a secondary document and
			// is now exported as the main one, in which case it is filled again in place. A card
			// is therefore filled at most twice. Timestamp and Type are set only on creation, and
			// GetDocumentType throws for kinds it does not support.
			if (doc == null) {
				doc = new Document {
					LID = lid,
					DocumentID = lid,
					Timestamp = DateTime.Now,
					Type = GetDocumentType(document.KIND_DOC),
					docKind = document.KIND_DOC
				};
				this._documentList.Add(doc);
			}

			doc.MainDocument = isMainDocument;
			// CreateRegistrationInfo returns null unless both number and date are present.
			doc.RegistrationInfo = this.CreateRegistrationInfo(document.FREE_NUM, document.DOC_DATE);
			// CreateAuthor throws NotImplementedException for anything but internal, incoming or
			// outgoing cards, so project cards must go through CreateProject.
			doc.Author = this.CreateAuthor(document);
			doc.Group = this.CreateGroup(document);
			doc.Access = this.CreateAccess (document);
			// When ReplaceInacceptibleSymbols is on, every free text in this class is passed
			// through XmlHelper.RemoveControlCharacters before it is stored.
			doc.Consists = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters (document.CONSISTS) : document.CONSISTS;
			doc.Annotation = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters (document.ANNOTAT) : document.ANNOTAT;
			doc.Note = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters (document.NOTE) : document.NOTE;
			// Collective is set only for incoming cards with a non-null ISCOLLECTIVE, where 1
			// means true. Otherwise the earlier value stays.
			if (document.KIND_DOC == KIND_DOC.INCOMING_DOCUMENT) {
				if (document.ISCOLLECTIVE != null) {
					doc.Collective = document.ISCOLLECTIVE.Value == 1;
				}
			}
			doc.Rubric = this.CreateRubric(document);
			// Files are filtered by the server's rights check when AccessibleToWho is set.
			doc.File = this.CreateFile(document);
			doc.Visa = this.CreateVisa(document);
			doc.Addressee = this.CreateAddressee(document);
			doc.Writer = this.CreateWriter(document);
			// When SendLinkedDocuments is off, Link keeps its previous value instead of being
			// cleared.
			if (this._settings.SendLinkedDocuments) {
				doc.Link = this.CreateLink(document);
			}

			// When AdditionalFields is off, AdditionalField is left as it was, yet the folder
			// entries below are appended to it. The list must therefore already exist on the
			// Document.
			if (this._settings.AdditionalFields) {
				doc.AdditionalField = this.CreateAdditionalField(document);
			}

			if (this.Chief.UseFolders) {
				// Folder source: a main document that was given folders uses them as they are.
				// Otherwise the card's rubrics are used when FolderBase is Directories, and
				// otherwise the user folders referenced by this LID. Each folder then adds one
				// _bc_FOLDER_NAME field.
				IList<UserFolder> folders = isMainDocument && mainDocumentFolders != null
					? mainDocumentFolders
					: ((this.Chief.FolderBase == FolderBase.Directories)
						? DeloApiHelper.GetDocumentRubrics(this._iDeloApi, document, this.Chief).Select(f => DeloApiHelper.ToUserFolder(f, this.Chief)).ToList()
						: DeloApiHelper.GetDocumentUFolders(this._iDeloApi, DeloApiHelper.GetDocumentUfolderRefs(this._iDeloApi, lid), this.Chief).Select(f => DeloApiHelper.ToUserFolder(f)).ToList());

				if (folders != null) {
					foreach (UserFolder folder in folders) {
						doc.AdditionalField.AddRange(this.UsderFolderToAdditionalFields(folder));
					}
				}
			}
			return doc;
		}

		/// <summary>
		/// Формирует объект <see cref="DocumentType"/>.
		/// </summary>
		/// <param name="kind">Тип документа.</param>
		/// <returns></returns>
		protected DocumentType GetDocumentType(KIND_DOC kind) {
			// Internal and incoming cards both export as Incoming, outgoing as Created, and
			// resolution and project cards as Project. Any other kind throws.
			switch (kind) {
				case KIND_DOC.INTERNAL_DOCUMENT:
				case KIND_DOC.INCOMING_DOCUMENT:
					return DocumentType.Incoming;
				case KIND_DOC.OUTGOING_DOCUMENT:
					return DocumentType.Created;
				case KIND_DOC.RESOLUTION:
				case KIND_DOC.PROJECT_CARD:
					return DocumentType.Project;
				default:
					throw new NotImplementedException(string.Format("Тип документа не поддерживается: {0}.",kind));
			}
		}

		/// <summary>
		/// Формирует объект <see cref="RegistrationInfo"/>.
		/// </summary>
		/// <param name="num">Регистрационный код.</param>
		/// <param name="date">Регистрационная дата.</param>
		protected RegistrationInfo CreateRegistrationInfo(string num, DateTime? date) {
			// Both values are required. For example, a number with a null date, or a date with an
			// empty number, gives null and no registration element.
			if (string.IsNullOrEmpty(num) || date == null) return null;

			return new RegistrationInfo {
				Number = num,
				Date = date.Value
			};
		}

		/// <summary>
		/// Заполняет в документе перечень авторов.
		/// </summary>
		/// <param name="document">Экспортируемый документ.</param>
		protected List<DocumentAuthor> CreateAuthor(DOC_RC_Entity document) {
			// Dispatches on card kind: internal cards take authors from correspondents, incoming
			// cards from letter citizens, and outgoing cards from signers plus co-executors.
			// PROJECT_CARD and any other kind throw; projects use the PRJ_RC_Entity overload.
			switch (document.KIND_DOC) {
				case KIND_DOC.INTERNAL_DOCUMENT:
					return this.CreateAuthorInp(document);
				case KIND_DOC.INCOMING_DOCUMENT:
					return this.CreateAuthorLet(document);
				case KIND_DOC.OUTGOING_DOCUMENT:
					return this.CreateAuthorOut(document);
				case KIND_DOC.PROJECT_CARD:
				default:
					throw new NotImplementedException(string.Format("Тип документа не поддерживается: {0}.", document.KIND_DOC));
			}
		}

		/// <summary>
		/// Заполняет в документе перечень авторов для исходящего документа.
		/// </summary>
		/// <param name="document">Экспортируемый документ.</param>
		protected List<DocumentAuthor> CreateAuthorOut(DOC_RC_Entity document) {
			// Подписанты и согласованные лица
			return document.DOC_SIGN_List
				.Select(ds => new DocumentAuthor {
					Contact = this.CreateContact(ds.PERSON_Ref),
					RegistrationInfo = this.CreateRegistrationInfo(document.FREE_NUM, document.DOC_DATE)
				})
				.Concat(document.REF_SOISP_List
					.Select(rs => new DocumentAuthor {
						Contact = this.CreateContact(rs.ORGANIZ_Ref, rs.CONTACT_Ref, null, rs.SOISP_PERSON),
						RegistrationInfo = this.CreateRegistrationInfo(rs.SOISP_NUM, rs.SOISP_DATE)
					}))
					.ToList();
		}

		/// <summary>
		/// Заполняет в документе перечень авторов для внутреннего документа.
		/// </summary>
		/// <param name="document">Экспортируемый документ.</param>
		protected List<DocumentAuthor> CreateAuthorInp(DOC_RC_Entity document) {
			// Авторы из корреспондентов
			return document.REF_CORRESP_List
				.Where(rc => rc.CORRESP_KIND == 1)
				.Select(rc => new DocumentAuthor {
					Contact = this.CreateContact(rc.ORGANIZ_Ref, rc.CONTACT_Ref, null, rc.CORRESP_SIGN),
					RegistrationInfo = this.CreateRegistrationInfo(rc.CORRESP_NUM, rc.CORRESP_DATE)
				})
				.ToList();
		}

		/// <summary>
		/// Заполняет в документе перечень авторов для входящего документа.
		/// </summary>
		/// <param name="document">Экспортируемый документ.</param>
		protected List<DocumentAuthor> CreateAuthorLet(DOC_RC_Entity document) {
			// Авторы из участников
			return document.REF_LETTER_List
				.Select(rl => new DocumentAuthor {
					Contact = this.CreateContact((CITIZEN_Entity) this._iDeloApi.Load(rl.CITIZEN_Ref)),
				})
				.ToList();
		}

		/// <summary>
		/// Заполняет в документе элемент Group.
		/// </summary>
		/// <param name="document">Экспортируемый документ.</param>
		protected Group CreateGroup(DOC_RC_Entity document) {

			// Makes one classifier load per call. The group LID is the card's DUE_DOCGROUP code,
			// and the name comes from the loaded classifier.
			return new Group {
				LID = document.DUE_DOCGROUP,
				Name = ((DOCGROUP_CL_Entity) this._iDeloApi.Load(document.DOCGROUP_Ref)).CLASSIF_NAME
			};
		}

		/// <summary>
		/// Заполняет в документе перечень рубрик.
		/// </summary>
		/// <param name="document">Экспортируемый документ.</param>
		private List<Rubric> CreateRubric(DOC_RC_Entity document) {
			// Each rubric reference loads its classifier for the name. Only one branch of the
			// conditional runs, so there is one load per rubric.
			return document.REF_RUBRIC_List
				.Select(rr => new Rubric {
					LID = rr.DUE_RUBRIC.ToString(CultureInfo.InvariantCulture),
					Name = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters(((RUBRIC_CL_Entity)this._iDeloApi.Load(rr.RUBRIC_Ref)).CLASSIF_NAME ) : ((RUBRIC_CL_Entity)this._iDeloApi.Load(rr.RUBRIC_Ref)).CLASSIF_NAME
				})
				.ToList();
		}

		/// <summary>
		/// Заполняет в документе перечень файлов.
		/// </summary>
		/// <param name="document">Экспортируемый документ.</param>
		private List<DeloFile> CreateFile(DOC_RC_Entity document) {
			// With no AccessibleToWho, every file is kept. Otherwise CanViewFile makes one
			// FILE_RIGHTS call for each file.
			var retVal = document.REF_FILE_List.Where(rf => this.AccessibleToWho == null || this.CanViewFile(rf))
				.Select(rf => this.CreateFile(rf)).ToList();
			return retVal;
		}

		/// <summary>
		/// Заполняет в документе перечень виз на документ.
		/// </summary>
		/// <param name="document">Экспортируемый документ.</param>
		private List<Visa> CreateVisa(DOC_RC_Entity document) {
			var visas = new List<Visa>();
			// Only outgoing cards carry visas. Other kinds get an empty list, never null.
			if (document.KIND_DOC != KIND_DOC.OUTGOING_DOCUMENT) return visas;

			visas.AddRange(document.REF_VISA_List
				.Select(rv => new Visa {
					LID = rv.ISN_REF_VISA.ToString(),
					Contact = this.CreateContact(rv.PERSON_Ref),
					SignDate = rv.VISA_DATE,
					VisaInfo = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters(rv.NOTE) : rv.NOTE
				}));
			return visas;
		}

		private List<Link> CreateLink(DOC_RC_Entity document) {
			var links = new List<Link>();
			// A null card yields an empty list.
			if (document == null) {
				return links;
			}
			// Keeps only links to project, internal, incoming or outgoing cards, and loads each
			// link's classifier. An empty AcceptedLinkTypes accepts all; otherwise the classifier
			// name must match an entry exactly. For example, ["A"] keeps only links named "A".
			// DocumentID is the linked project ISN for project links and the linked card ISN for
			// the rest.
			links.AddRange(document.REF_LINK_List.Where(lnk =>
					lnk != null && (
					lnk.KIND_LINKED_DOC == KIND_DOC.PROJECT_CARD
					|| lnk.KIND_LINKED_DOC == KIND_DOC.INTERNAL_DOCUMENT
					|| lnk.KIND_LINKED_DOC == KIND_DOC.INCOMING_DOCUMENT
					|| lnk.KIND_LINKED_DOC == KIND_DOC.OUTGOING_DOCUMENT)
			).Select(lnk => new {
				lnk,
				linkcl = (LINK_CL_Entity)this._iDeloApi.Load(lnk.CLLINK_Ref)
			}).Where(a =>
				this._settings.AcceptedLinkTypes.Count == 0 || this._settings.AcceptedLinkTypes.Any(acc => acc == a.linkcl.CLASSIF_NAME)
			).Select(a => new Link {
				DocumentID = a.lnk.KIND_LINKED_DOC == KIND_DOC.PROJECT_CARD ? a.lnk.LINKED_PRJ_Ref.ISN_PRJ.ToString(CultureInfo.InvariantCulture) : a.lnk.LINKED_DOC_Ref.ISN_DOC.ToString(CultureInfo.InvariantCulture),
				LID = a.lnk.ISN_REF_LINK.ToString(CultureInfo.InvariantCulture),
				URLString = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( a.lnk.URL_STR ) : a.lnk.URL_STR,
				LinkType = new LinkType() {
					LID = a.lnk.ISN_CLLINK.ToString(), 
					Name = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( a.linkcl.CLASSIF_NAME ) :  a.linkcl.CLASSIF_NAME,
					UID = a.linkcl.LINK_INDEX
				}
			}));

			return links;
		}

		/// <summary>
		/// Заполняет в документе перечень адресатов (для исходящих документов).
		/// </summary>
		/// <param name="document">Экспортируемый документ.</param>
		private List<Addressee> CreateAddressee(DOC_RC_Entity document) {
			var result = new List<Addressee>();

			// Each send row can give zero, one or two addressees: one for the organization side
			// when DUE_ORGANIZ is set, and one for the department side when DUE_DEP is set.
			document.REF_SEND_List.ForEach(rs => {
				if (!string.IsNullOrEmpty(rs.DUE_ORGANIZ)) {
					result.Add(new Addressee {
						Contact = this.CreateContact(rs.ORGANIZ_Ref, rs.CONTACT_Ref, rs.CITIZEN_Ref, rs.SEND_PERSON)
					});
				}

				if (!string.IsNullOrEmpty(rs.DUE_DEP)) {
					result.Add(new Addressee {
						Contact = this.CreateContact(new DEPARTMENT_Ref(rs.DUE_DEP))
					});
				}
			});

			return result;
		}

		/// <summary>
		/// Заполняет в документе перечень исполнителей документа (для входящих).
		/// </summary>
		/// <param name="document">Экспортируемый документ.</param>
		private List<Writer> CreateWriter(DOC_RC_Entity document) {
			var writers = new List<Writer>();
			// Despite the summary, writers come only from outgoing cards with a non-empty
			// DUE_PERSON_EXE. The result holds at most one writer; other cards get an empty list.
			if (document.KIND_DOC != KIND_DOC.OUTGOING_DOCUMENT || string.IsNullOrEmpty(document.DUE_PERSON_EXE)) return writers;

			if (document.PERSON_EXE_Ref != null) {
				writers.Add(new Writer {
					Contact = this.CreateContact(document.PERSON_EXE_Ref)
				});
			}

			return writers;
		}

		private List<AdditionalField> CreateAdditionalField(DOC_RC_Entity document) {
			var additionalFields = new List<AdditionalField>();
			// The card must have at least one value row, or First() throws. This call is outside
			// the try below, so that exception reaches the caller.
			AR_RC_VALUE_Entity arRcValueRow = document.AR_RC_VALUE_List.First();
			DOCGROUP_CL_Entity docGroup = (DOCGROUP_CL_Entity)this._iDeloApi.Load(document.DOCGROUP_Ref);
			if (docGroup == null) return additionalFields;

			try {
				// Each attribute of the card's group is described by a loaded AR_DESCRIPT, and its
				// value is read from the row under the upper-cased API_NAME. With symbol
				// replacement on, the value becomes a string; otherwise the raw object is kept.
				additionalFields.AddRange(docGroup.AR_DOCGROUP_List.Select(arDocGroup => {
					AR_DESCRIPT_Entity arDescript = (AR_DESCRIPT_Entity)this._iDeloApi.Load(arDocGroup.AR_DESCRIPT_Ref);
					var value = arRcValueRow[arDescript.API_NAME.ToUpper()];
					return new AdditionalField {
						Name = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( arDescript.UI_NAME ) : arDescript.UI_NAME,
						Type = this.GetAdditionalFieldType(arDescript.AR_TYPE),
						Value = value == null ? null : (this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( value.ToString() ) : value)
					};
				}));
			}
			catch (Exception ex) {
				// One try covers the whole sequence. An exception from any attribute ends the
				// loop, is logged, and the fields added before it are returned. The project
				// overload instead skips only the failing attribute.
				Logger.Error(ex.Message, ex);
			}
			return additionalFields;
		}

		private AdditionalFieldType GetAdditionalFieldType(string value) {
			// The match ignores case, so "Date" gives Date. A null type is treated as empty and,
			// like any other unknown type, throws.
			switch ((value ?? string.Empty).ToLower()) {
				case "text": return AdditionalFieldType.Text;
				case "date": return AdditionalFieldType.Date;
				case "decimal": return AdditionalFieldType.Decimal;
				case "flag": return AdditionalFieldType.Flag;
			}
			throw AppTrace.Err("Неизвестный тип реквизита: Type = {0}.", value);
		}

		private void CreateProject(PRJ_RC_Entity project, bool isMainDocument, IList<UserFolder> mainDocumentFolders, int entityIsn, int subEntityIsn) {
			string lid = project.ISN_PRJ.ToString(CultureInfo.InvariantCulture);

			// Uses the same reuse rule as CreateDocument: an entry already filled as main is kept,
			// an existing secondary entry is refilled only for a main export, and a new entry is
			// created otherwise.
			Document doc = this._documentList.FirstOrDefault(d => d.LID == lid);

			// Не пытаться заполнить основной, если собраны все данные
			if (doc != null && doc.MainDocument) return;

			// Не пытаться заполнить второстепенные, если основной еще не был заполнен
			if (doc != null && !isMainDocument) return;

			if (doc == null) {
				// Status and Version are cast from the project's stage and version number and are
				// set only when the entry is created.
				doc = new Document {
					LID = lid,
					DocumentID = lid,
					Timestamp = DateTime.Now,
					Type = DocumentType.Project,
					Status = (Status?)project.PRJ_STAGE,
					Version = project.PRJ_VERSION
				};
				this._documentList.Add(doc);
			}

			doc.MainDocument = isMainDocument;
			doc.RegistrationInfo = this.CreateRegistrationInfo(project.FREE_NUM, project.PRJ_DATE);
			doc.Author = this.CreateAuthor(project);
			doc.Group = this.CreateGroup(project);
			doc.Access = this.CreateAccess (project);
			doc.Consists = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( project.CONSISTS ) : project.CONSISTS;
			doc.Annotation = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( project.ANNOTAT ) : project.ANNOTAT;
			doc.Note = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( project.NOTE ) : project.NOTE;
			doc.Rubric = this.CreateRubric(project);
			doc.File = this.CreateFile(project);
			// Projects carry approvals, built from their visa and sign rows, where cards carry
			// visas.
			doc.Approval = this.CreateApproval(project, entityIsn, subEntityIsn);
			doc.Addressee = this.CreateAddressee(project);
			doc.Writer = this.CreateWriter(project);
			if (this._settings.SendLinkedDocuments) {
				doc.Link = this.CreateLink(project);
			}
			if (this._settings.AdditionalFields) {
				doc.AdditionalField = this.CreateAdditionalField(project);
			}

			if (!this.Chief.UseFolders) return;

			// Unlike CreateDocument, a main project always uses mainDocumentFolders. When that
			// list is null, no folder fields are added.
			IList<UserFolder> folders = isMainDocument
				? mainDocumentFolders
				: ((this.Chief.FolderBase == FolderBase.Directories)
					? DeloApiHelper.GetProjectRubrics(this._iDeloApi, project, this.Chief).Select(f => DeloApiHelper.ToUserFolder(f, this.Chief)).ToList()
					: DeloApiHelper.GetDocumentUFolders(this._iDeloApi, DeloApiHelper.GetDocumentUfolderRefs(this._iDeloApi, lid), this.Chief).Select(f => DeloApiHelper.ToUserFolder(f)).ToList());

			if (folders == null) return;

			foreach (UserFolder folder in folders) {
				doc.AdditionalField.AddRange(this.UsderFolderToAdditionalFields(folder));
			}
		}

		/// <summary>
		/// Заполняет в документе перечень авторов.
		/// </summary>
		/// <param name="project">Экспортируемый документ.</param>
		protected List<DocumentAuthor> CreateAuthor(PRJ_RC_Entity project) {
			// Подписанты и согласованные лица
			return new List<DocumentAuthor>{ new DocumentAuthor {
				// A project has a single author: the owner organization, with its ORDERNUM 0
				// contact row. When the owner has no organization, the contact is null and
				// CreateContact names the organization after the owner.
				Contact = this.CreateContact(department: null, organization: this._ownerOrganiz, contact: this._ownerOrganiz != null ? this._ownerOrganiz.CONTACT_List.FirstOrDefault(c => c.ORDERNUM == 0) : null, citizen: null, useOrganization:true),
				RegistrationInfo = this.CreateRegistrationInfo(project.FREE_NUM, project.PRJ_DATE)
			} };
		}

		/// <summary>
		/// Заполняет в документе элемент Group.
		/// </summary>
		/// <param name="project">Экспортируемый документ.</param>
		protected Group CreateGroup(PRJ_RC_Entity project) {
			// The group name is loaded once and filtered for symbols when the setting is on.
			var name = ((DOCGROUP_CL_Entity)this._iDeloApi.Load(project.DOCGROUP_Ref)).CLASSIF_NAME;
			return new Group {
				LID = project.DUE_DOCGROUP,
				Name = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( name ) : name
			};
		}

		/// <summary>
		/// Заполняет в документе перечень рубрик.
		/// </summary>
		/// <param name="project">Экспортируемый документ.</param>
		private List<Rubric> CreateRubric(PRJ_RC_Entity project) {
			return project.PRJ_REF_RUBRIC_List
				.Select(rr => new Rubric {
					LID = rr.DUE_RUBRIC.ToString(CultureInfo.InvariantCulture),
					Name = this._settings.ReplaceInacceptibleSymbols 
						? XmlHelper.RemoveControlCharacters(((RUBRIC_CL_Entity)this._iDeloApi.Load(rr.RUBRIC_Ref)).CLASSIF_NAME) 
						: ((RUBRIC_CL_Entity)this._iDeloApi.Load(rr.RUBRIC_Ref)).CLASSIF_NAME
				})
				.ToList();
		}

		/// <summary>
		/// Заполняет в документе перечень файлов.
		/// </summary>
		/// <param name="project">Экспортируемый документ.</param>
		private List<DeloFile> CreateFile(PRJ_RC_Entity project) {
			// Uses the same rights filter as the card overload: all files without a user,
			// otherwise a FILE_RIGHTS call for each file.
			return project.REF_FILE_List.Where(rf => this.AccessibleToWho == null || this.CanViewFile(rf))
				.Select(rf => this.CreateFile(rf)).ToList();
		}

		/// <summary>
		/// Заполняет в документе перечень согласующих проект лиц.
		/// </summary>
		/// <param name="project">Экспортируемый документ.</param>
		/// <param name="entityIsn"></param>
		/// <param name="subEntityIsn"></param>
		private List<Approval> CreateApproval(PRJ_RC_Entity project, int entityIsn, int subEntityIsn) {
			// Builds one approval per visa or sign row. MainInfo is the visa type name for KIND 2
			// once answered (REP_DATE set), the sign type label for KIND 1, and null otherwise.
			// The row's files are the project files whose CATEGORY equals its DUE_PERSON. Key
			// marks the row that matches both the event's entity and sub-entity ISNs.
			return project.PRJ_VISA_SIGN_List
				.Select(vs => new Approval {
					LID = vs.ISN_PRJ_VISA_SIGN.ToString(CultureInfo.InvariantCulture),
					Kind = (ApprovalKind)vs.KIND,
					Contact = this.CreateContact(vs.PERSON_Ref),
					SignDate = vs.REP_DATE,
					TermDate = vs.TERM_DATE,
					MainInfo = (vs.KIND == 2 && vs.REP_DATE != null)
						? ((VISA_TYPE_CL_Entity)this._iDeloApi.Load(vs.VISA_TYPE_Ref)).CLASSIF_NAME
						: ((vs.KIND == 1) ? this.GetSignTypeName(vs.SIGN_TYPE) : null) ,
					AddInfo = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( vs.REP_TEXT ) : ( vs.REP_TEXT ),
					File = project.REF_FILE_List.Where(rf => rf.CATEGORY == vs.DUE_PERSON).Select(f => this.CreateFile(f)).ToList(),
					Key = vs.ISN_PRJ_VISA_SIGN == subEntityIsn && project.ISN_PRJ == entityIsn
				})
				.ToList();
		}

		/// <summary>
		/// Sign types 1 and 2 map to the two fixed labels; null or any other value gives null.
		/// </summary>
		private string GetSignTypeName(int? type) {
			if (!type.HasValue) {
				return null;
			}
			switch (type.Value) {
				case 1:
					return "Утверждаю";
				case 2:
					return "Не утверждаю";
				default:
					return null;
			}
		}

		/// <summary>
		/// Заполняет в документе перечень адресатов (для исходящих документов).
		/// </summary>
		/// <param name="project">Экспортируемый документ.</param>
		private List<Addressee> CreateAddressee(PRJ_RC_Entity project) {
			var result = new List<Addressee>();

			// Follows the card rule: an organization addressee when DUE_ORGANIZ is set, and a
			// department addressee, taken from DEP_Ref, when DUE_DEP is set.
			project.PRJ_REF_SEND_List.ForEach(rs => {
				if (!string.IsNullOrEmpty(rs.DUE_ORGANIZ)) {
					result.Add(new Addressee {
						Contact = this.CreateContact(rs.ORGANIZ_Ref, rs.CONTACT_Ref, rs.CITIZEN_Ref, rs.SEND_PERSON)
					});
				}

				if (!string.IsNullOrEmpty(rs.DUE_DEP)) {
					result.Add(new Addressee {
						Contact = this.CreateContact(rs.DEP_Ref)
					});
				}
			});

			return result;
		}

		/// <summary>
		/// Заполняет в документе перечень исполнителей документа (для входящих).
		/// </summary>
		/// <param name="project">Экспортируемый документ.</param>
		private List<Writer> CreateWriter(PRJ_RC_Entity project) {
			// Every executor row of the project becomes a writer, with no kind or empty check.
			return project.PRJ_EXEC_List.Select(pe =>
				new Writer {
					Contact = this.CreateContact(pe.PERSON_Ref)
				})
				.ToList();
		}

		private List<AdditionalField> CreateAdditionalField(PRJ_RC_Entity project) {
			var additionalFields = new List<AdditionalField>();
			// Needs at least one value row; First() throws outside both try blocks.
			var arRcValueRow = project.AR_PRJ_VALUE_List.First();

			try {
				DOCGROUP_CL_Entity docGroup = (DOCGROUP_CL_Entity)this._iDeloApi.Load(project.DOCGROUP_Ref);
				if (docGroup == null) return additionalFields;

				foreach (AR_DOCGROUP_Entity arDocGroup in docGroup.AR_DOCGROUP_List) {
					// This inner try covers a single attribute, so a failing attribute is logged
					// and skipped while the rest are still added. The outer try covers the group
					// load.
					try {
						AR_DESCRIPT_Entity arDescript = (AR_DESCRIPT_Entity)this._iDeloApi.Load(arDocGroup.AR_DESCRIPT_Ref);
						Logger.Debug("Attribute type: " + arDescript.AR_TYPE);
						var value = arRcValueRow[arDescript.API_NAME.ToUpper()];
						additionalFields.Add(new AdditionalField {
							Name = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( arDescript.UI_NAME ) :  arDescript.UI_NAME,
							Type = this.GetAdditionalFieldType(arDescript.AR_TYPE),

							Value = value == null ? null : (this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( value.ToString() ) : value)
						});
					}
					catch (Exception ex) {
						Logger.Error(ex.Message, ex);
					}
				}
			}
			catch (Exception ex) {
				Logger.Error(ex.Message, ex);
			}
			return additionalFields;
		}

		private List<Link> CreateLink(PRJ_RC_Entity document) {
			var links = new List<Link>();
			if (document == null) {
				return links;
			}
			// Unlike the card overload, there is no filter on linked kind; instead, links whose
			// classifier does not load are dropped. When the linked reference is null, DocumentID
			// falls back to "0".
			links.AddRange(document.REF_LINK_List.Where(lnk =>
					lnk != null
			).Select(lnk => new {
				lnk,
				linkcl = (LINK_CL_Entity)this._iDeloApi.Load(lnk.CLLINK_Ref)
			}).Where(a =>
					a.linkcl != null
			).Where(a =>
				this._settings.AcceptedLinkTypes.Count == 0 || this._settings.AcceptedLinkTypes.Any(acc => acc == a.linkcl.CLASSIF_NAME)
			).Select(a => new Link {
				DocumentID = a.lnk.KIND_LINKED_DOC == KIND_DOC.PROJECT_CARD ? ( a.lnk.LINKED_PRJ_Ref == null ? "0" : a.lnk.LINKED_PRJ_Ref.ISN_PRJ.ToString() ) : ( a.lnk.LINKED_DOC_Ref == null ? "0" : a.lnk.LINKED_DOC_Ref.ISN_DOC.ToString()),
				LID = a.lnk.ISN_REF_LINK.ToString(CultureInfo.InvariantCulture),
				URLString = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( a.lnk.URL_STR ) : a.lnk.URL_STR,
				LinkType = new LinkType() {
					LID = a.lnk.ISN_CLLINK.ToString(CultureInfo.InvariantCulture),
					Name = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( a.linkcl.CLASSIF_NAME ) : a.linkcl.CLASSIF_NAME,
					UID = a.linkcl.LINK_INDEX
				}
			}));

			return links;
		}
		/// <summary>
		/// Формирует объект <see cref="Task"/>.
		/// </summary>
		/// <param name="res">Данные поручения.</param>
		/// <param name="additionalFields"></param>
		/// <param name="documentId"></param>
		/// <param name="entityIsn"></param>
		/// <param name="subEntityIsn"></param>
		protected Task CreateTask(RESOLUTION_Entity res, List<AdditionalField> additionalFields, string documentId, int entityIsn, int subEntityIsn) {
			// Resolutions already in the task list, matched by ISN_RESOLUTION text, are returned
			// without any change.
			Task task = this._taskList.FirstOrDefault(t => t.LID == res.ISN_RESOLUTION.ToString(CultureInfo.InvariantCulture));
			if (task != null) return task;
			task = new Task {
				TaskID = res.ISN_RESOLUTION.ToString(CultureInfo.InvariantCulture),
				LID = res.ISN_RESOLUTION.ToString(CultureInfo.InvariantCulture),
				DocumentID = documentId,
				ParentID = res.PARENT_RESOLUTION_Ref == null ? null : res.PARENT_RESOLUTION_Ref.ISN_RESOLUTION.ToString()
			};

			// A resolution the user may not view is returned without being added to the list, so
			// it never reaches the output. A later call for the same resolution repeats the rights
			// check.
			if (this.AccessibleToWho != null && !this.CanViewTask(res)) {
				Logger.Debug("Task is inaccessible");
				return task;
			}

			// Key marks the resolution the event is about. For example, with entityIsn 500 and
			// subEntityIsn 77, the task of resolution 77 on document "500" gets Key.
			if (documentId == entityIsn.ToString() && res.ISN_RESOLUTION == subEntityIsn) {
				task.Key = true;
			}
			// The task is listed before it is filled; the following lines complete the same
			// instance.
			this._taskList.Add(task);

			task.Type = (TaskType)res.KIND_RESOLUTION;
			task.IsProject = res.IsResProject;
			// Only resolutions of kind 1 get an author; all others get null.
			task.Author = res.KIND_RESOLUTION == 1 ? this.CreateAuthor(res) : null;
			task.Text = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( res.RESOLUTION_TEXT ) : res.RESOLUTION_TEXT;

			// Only files with CATEGORY "EDS Hard Copy" belong to the task itself. Executor files
			// are matched by reply ISN in CreateExecutor.
			task.File = res.REF_FILE_List.Where(rf => rf.CATEGORY == "EDS Hard Copy").Select(f => this.CreateFile(f)).ToList();
			task.Executor = this.CreateExecutor(res);
			task.Control = this.CreateControl(res);
			task.Category = this.CreateCategory(res);
			task.Privacy = (res.CONFIDENTIONAL == 1);

			if (res.IsItem) {
				task.Number = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( res.ITEM_NUMBER ) : res.ITEM_NUMBER;
			}

			task.Note = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( res.NOTE ) : res.NOTE;
			// Save orders a document's tasks by this weight.
			task.Weight = res.WEIGHT;
			return task;
		}

		/// <summary>
		/// Формирует объект <see cref="ResolutionAuthor"/> для поручения.
		/// </summary>
		/// <param name="resolution">Данные поручения.</param>
		protected ResolutionAuthor CreateAuthor(RESOLUTION_Entity resolution) {
			// The author contact comes from the resolution's author department record; SignDate is
			// the resolution date.
			return new ResolutionAuthor {
				Contact = this.CreateContact(resolution.AUTHOR_Ref),
				SignDate = resolution.RESOLUTION_DATE
			};
		}

		/// <summary>
		/// Формирует объект <see cref="Executor"/> для поручения.
		/// </summary>
		/// <param name="resolution">Данные поручения.</param>
		protected List<Executor> CreateExecutor(RESOLUTION_Entity resolution) {
			var result = new List<Executor>();
			// Replies are ordered by ORDER_EXEC, with null counted as 0. Each executor gets the
			// resolution files whose CATEGORY is its reply ISN; for example, reply 901 takes the
			// files with CATEGORY "901".
			resolution.REPLY_List.OrderBy(r => r.ORDER_EXEC ?? 0).ToList().ForEach(reply => result.Add(new Executor {
				LID = reply.ISN_REPLY.ToString(CultureInfo.InvariantCulture),
				Date = reply.REPLY_DATE,
				Status = reply.STATUS_REPLY == null ? null : new ExecutionStatus { LID = reply.STATUS_REPLY.Value.ToString(CultureInfo.InvariantCulture) },
				Text = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters(reply.RESULT_TEXT) : reply.RESULT_TEXT,
				Contact = this.CreateContact(reply.PERSON_Ref),
				File = resolution.REF_FILE_List.Where(rf => rf.CATEGORY == reply.ISN_REPLY.ToString(CultureInfo.InvariantCulture)).Select(f => this.CreateFile(f)).ToList()
			}));
			return result;
		}

		/// <summary>
		/// Формирует объект <see cref="Control"/> для документа.
		/// </summary>
		/// <param name="document">Данные документа.</param>
		protected Control CreateControl(DOC_RC_Entity document) {
			// The controller is the first DOC_EXE row, and only when that row has a DUE_PERSON. A
			// null CONTROL_STATE becomes state 0. Summary and Resume reuse the card's CONSISTS and
			// ANNOTAT.
			return new Control {
				Contact = document.DOC_EXE_List != null && document.DOC_EXE_List.Count != 0 && !string.IsNullOrEmpty(document.DOC_EXE_List[0].DUE_PERSON)
					? this.CreateContact(document.DOC_EXE_List[0].PERSON_Ref)
					: null,
				Deadline = document.PLAN_DATE,
				State = (ControlState?)(document.CONTROL_STATE ?? 0),
				Summary = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( document.CONSISTS) : document.CONSISTS,
				FactDate = document.FACT_DATE,
				Resume = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( document.ANNOTAT) : document.ANNOTAT
			};
		}

		/// <summary>
		/// Формирует объект <see cref="Control"/> для поручения.
		/// </summary>
		/// <param name="resolution">Данные поручения.</param>
		protected Control CreateControl(RESOLUTION_Entity resolution) {
			// The controller is set only when DUE_CONTROLLER is non-empty, and a null
			// CONTROL_STATE becomes 0.
			return new Control {
				Contact = !string.IsNullOrEmpty(resolution.DUE_CONTROLLER) ? this.CreateContact(resolution.CONTROLLER_Ref) : null,
				Deadline = resolution.PLAN_DATE,
				State = (ControlState?)(resolution.CONTROL_STATE ?? 0),
				Summary = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters(resolution.SUMMARY) : resolution.SUMMARY,
				FactDate = resolution.FACT_DATE,
				Resume = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters(resolution.RESUME) : resolution.RESUME
			};
		}

		/// <summary>
		/// Формирует объект <see cref="Contact"/>.
		/// </summary>
		public Contact CreateContact(DEPARTMENT_Entity department, ORGANIZ_CL_Entity organization, CONTACT_Entity contact, CITIZEN_Entity citizen, bool useOrganization)
		{
			// Organization and Address are filled only when useOrganization is true. With no
			// organization record, the Organization is named after the owner and Address stays
			// null. With a record, Address holds at most one entry, because CreateAddress gives
			// one only when a region code is set.
			var retVal = new Contact {
				Organization = useOrganization ? organization != null
				? new Organization() {
						LID = organization.DUE,
						ShortName = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( organization.CLASSIF_NAME ) : organization.CLASSIF_NAME,
						FullName = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( organization.FULLNAME ) : organization.FULLNAME,
						INN = organization.INN,
						OKPO = organization.OKPO
					}
				: new Organization() {
						ShortName = this._deloOwner.NAME
					} : null,
				Address = useOrganization ? (organization != null ?
						new List<Address>(this.CreateAddress(organization.ZIPCODE, this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( organization.DUE_REGION ) :  organization.DUE_REGION, this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( organization.CITY ) : organization.CITY, this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( organization.ADDRESS ) : organization.ADDRESS)) : null) : null,
			};

			if (department != null) {
				var d = department;
				// IS_NODE 1 marks a department record that is a person. Its parent gives the
				// Department, and the original record gives the OfficialPerson and the e-mail.
				// Otherwise the record is itself the Department and there is no OfficialPerson.
				if (d.IS_NODE == 1) {
					department = (DEPARTMENT_Entity)this._iDeloApi.Load(d.ParentRef);
				}

				retVal.Department = new ContactDepartment {
					LID = department.DUE,
					Name = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( department.CLASSIF_NAME ) : department.CLASSIF_NAME,
					Index = department.DEPARTMENT_INDEX,
				};
				retVal.OfficialPerson = d.IS_NODE == 1
					? new OfficialPerson {
						LID = d.DUE,
						FIO = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( d.SURNAME ) : d.SURNAME,
						Post = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( d.DUTY) : d.DUTY,
						Index = d.DEPARTMENT_INDEX
					}
					: null;
				retVal.Econtact = new List<Econtact>(this.CreateEcontact("e",d.IS_NODE == 1 ? d.E_MAIL : department.E_MAIL));
			}

			if (contact != null) {
				// A contact row replaces any e-mail set from a department. Only rows with ORDERNUM
				// above 0 add a department or a person. The ORDERNUM 0 row, which the reference
				// overload picks when no contact is given, adds only its e-mail here.
				retVal.Econtact = new List<Econtact>(this.CreateEcontact("e", contact.E_MAIL));

				if (contact.ORDERNUM > 0) {
					string lid = contact.ISN_CONTACT.ToString(CultureInfo.InvariantCulture);
					if (!string.IsNullOrEmpty(contact.DEPARTMENT)) {
						retVal.Department = new ContactDepartment { Name = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( contact.DEPARTMENT ) : contact.DEPARTMENT};
						// A department LID takes the contact ISN only when there is no person.
						// Otherwise the ISN goes to the OfficialPerson.
						if (string.IsNullOrEmpty(contact.SURNAME) && string.IsNullOrEmpty(contact.DUTY)) {
							retVal.Department.LID = lid;
						}
					}

					if (!string.IsNullOrEmpty(contact.SURNAME) || !string.IsNullOrEmpty(contact.DUTY)) {
						retVal.OfficialPerson = new OfficialPerson {
							LID = lid,
							FIO = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( contact.SURNAME) : contact.SURNAME,
							Post = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( contact.DUTY) : contact.DUTY
						};
					}
				}
			}
			// Citizen addresses and e-mails are appended to anything already present, and the
			// lists are created first if needed.
			if (citizen != null) {
				retVal.Person = this.CreatePrivatePerson(citizen);
				var addresses = new List<Address>(this.CreateAddress(this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters(citizen.ZIPCODE) : citizen.ZIPCODE, this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters(citizen.DUE_REGION) : citizen.DUE_REGION, this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters(citizen.CITIZEN_CITY) : citizen.CITIZEN_CITY, this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters(citizen.CITIZEN_ADDR) : citizen.CITIZEN_ADDR));
				var econtact = new List<Econtact>(this.CreateEcontact("e", citizen.E_MAIL));
				if (retVal.Address == null) {
					retVal.Address = new List<Address>();
				}
				if (retVal.Econtact == null) {
					retVal.Econtact = new List<Econtact>();
				}
				retVal.Address.AddRange(addresses);
				retVal.Econtact.AddRange(econtact);
			}
			return retVal;
		}

		public Contact CreateContact(ORGANIZ_CL_Ref organizationRef, CONTACT_Ref contactRef, CITIZEN_Ref citizenRef, string officialFio) {
			var organization = (ORGANIZ_CL_Entity)this._iDeloApi.Load(organizationRef);
			// organizationRef must load to a record, because CONTACT_List is read from it without
			// a check. A given contactRef selects that row; without one, the ORDERNUM 0 row is
			// used.
			var contactDetails = contactRef == null
				? organization.CONTACT_List.FirstOrDefault(c => c.ORDERNUM == 0)
				: organization.CONTACT_List.FirstOrDefault(c => contactRef.SameAs(c.Ref));
			var citizen = citizenRef == null ? null : (CITIZEN_Entity)this._iDeloApi.Load(citizenRef);
			// The organization is left out only when a citizen is the sole reference. For example,
			// (null, null, citizen) gives false, while (org, null, null) and (null, null, null)
			// give true.
			Contact contact = this.CreateContact(department: null, organization:organization, contact:contactDetails ,citizen: citizen ,useOrganization:organizationRef != null || contactRef != null || citizenRef == null);
			// For the default ORDERNUM 0 row, an explicit signer name becomes an OfficialPerson
			// that has only a FIO.
			if (contactDetails != null && contactDetails.ORDERNUM == 0 && !string.IsNullOrEmpty(officialFio)) {
				contact.OfficialPerson = new OfficialPerson { FIO = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( officialFio) : officialFio};
			}

			return contact;
		}

		/// <summary>
		/// Формирует объект <see cref="Contact"/>.
		/// </summary>
		/// <param name="departmentRef">Ссылка на должность отправителя документа.</param>
		public Contact CreateContact(DEPARTMENT_Ref departmentRef) {
			var department = (DEPARTMENT_Entity)this._iDeloApi.Load(departmentRef);

			Contact result;
			// A department linked to an external contact (ISN_CONTACT set) is built from that
			// contact's organization and row. Otherwise it is treated as a department of the owner
			// organization.
			if (department.ISN_CONTACT != null) {
				var dueOrganiz = this.DueDep2DueOrganiz(department);
				result = this.CreateContact(string.IsNullOrEmpty(dueOrganiz) ? null : new ORGANIZ_CL_Ref(dueOrganiz),
					department.CONTACT_Ref, null, null);
			}
			else result = this.CreateContact(department, this._ownerOrganiz, null, null, true);
			return result;
		}

		/// <summary>
		/// Формирует объект <see cref="Contact"/>.
		/// </summary>
		public Contact CreateContact(CITIZEN_Entity citizen) {
			// A citizen alone gives a Contact with Person, addresses and e-mail, and no
			// organization.
			return this.CreateContact(null, null, null, citizen, false);
		}

		/// <summary>
		/// По должности контакта определяет организацию (ISN_LCLASSIF)
		/// </summary>
		/// <param name="dep"></param>
		public string DueDep2DueOrganiz(DEPARTMENT_Entity dep) {
			// Gives the DUE of the department's linked contact, or null when that contact does not
			// load.
			var contact = (CONTACT_Entity)this._iDeloApi.Load(dep.CONTACT_Ref);
			if (contact != null) return contact.DUE;
			return null;
		}

		/// <summary>
		/// Формирует объект <see cref="PrivatePerson"/>.
		/// </summary>
		/// <param name="citizen">Данные участника/контакта физического лица.</param>
		public PrivatePerson CreatePrivatePerson(CITIZEN_Entity citizen) {
			return new PrivatePerson {
				LID = citizen.ISN_CITIZEN.ToString(CultureInfo.InvariantCulture),
				FIO = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( citizen.CLASSIF_NAME ) : citizen.CLASSIF_NAME,
				Sex = this.GetCitizenSex(citizen.SEX),
				INN = citizen.INN,
				Passport = new Passport {
					Series = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( citizen.SERIES) : citizen.SERIES,
					Number = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( citizen.N_PASPORT ) : citizen.N_PASPORT,
					GivenBy = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( citizen.GIVEN ) : citizen.GIVEN
				}
			};
		}

		/// <summary>
		/// 0 maps to Female and 1 to Male; null or any other code gives null.
		/// </summary>
		private Sex? GetCitizenSex(int? sex) {
			if (sex == 0) return Sex.Female;
			if (sex == 1) return Sex.Male;
			return null;
		}

		/// <summary>
		/// Yields one address only when dueRegion is set; with no region, city and zip code are
		/// dropped. Regions are shared by LID through _regionList, and a new one is named after its
		/// code. Being an iterator, the region is added only on enumeration; callers wrap the
		/// result in a List, so that happens at once.
		/// </summary>
		private IEnumerable<Address> CreateAddress(string zipcode, string dueRegion, string city, string addr) {
			if (!string.IsNullOrEmpty(dueRegion)) {
				Region region = this._regionList.FirstOrDefault(r => r.LID == dueRegion);
				if (region == null) {
					region = new Region() { LID = dueRegion, Name = dueRegion };
					this._regionList.Add(region);
				}

				Address address = new Address {
					Text = addr,
					Settlement = city,
					ZipCode = zipcode,
					Region = region
				};
				yield return address;
			}
		}

		/// <summary>
		/// Yields nothing for a null or empty address, so callers get an empty e-mail list.
		/// </summary>
		private IEnumerable<Econtact> CreateEcontact(string type, string address) {
			if (!string.IsNullOrEmpty(address)) {
				yield return new Econtact { Type = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( type ) : type, Address = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( address ) : address };
			}
		}

		/// <summary>
		/// Формирует объект <see cref="File"/>.
		/// </summary>
		/// <param name="file">Данные файла.</param>
		protected DeloFile CreateFile(REF_FILE_Entity file) {
			// For resolution files, the owning resolution is loaded so that the file can record
			// its document ISN and resolution ISN. When that load returns null, both become 0.
			RESOLUTION_Entity res = null;
			if (file.KIND_DOC == KIND_DOC.RESOLUTION) {
				res = (RESOLUTION_Entity)this._iDeloApi.Load(file.OwnerRef);
			}

			return new DeloFile {
				LID = file.ISN_REF_FILE.ToString(CultureInfo.InvariantCulture),
				OrderNum = file.ORDERNUM,
				Description = this._settings.ReplaceInacceptibleSymbols ? XmlHelper.RemoveControlCharacters( file.DESCRIPTION) : file.DESCRIPTION,
				Extension = Path.GetExtension(file.NAME),
				Size = file.FILESIZE,
				EDS = file.REF_FILE_EDS_List.Select(rfEDS => new EDS {
					LID = rfEDS.ISN_REF_FILE_EDS.ToString(CultureInfo.InvariantCulture),
					Date = rfEDS.SIGNING_DATE,
					KindID = rfEDS.ISN_SIGN_KIND == null ? (EDSKind?)null : (EDSKind)rfEDS.ISN_SIGN_KIND.GetValueOrDefault(),
					Certificate = rfEDS.ID_CERTIFICATE,
					Type = rfEDS.SIGN_TEXT
				}).ToList(),
				EntityIsn = file.KIND_DOC == KIND_DOC.RESOLUTION ? (res == null ? 0 : res.ISN_REF_DOC) : file.ISN_REF_DOC,
				EntityType = file.KIND_DOC == KIND_DOC.PROJECT_CARD ? "prj" : "doc",
				SubEntityIsn = file.KIND_DOC == KIND_DOC.RESOLUTION ? (res == null ? 0 : res.ISN_RESOLUTION) : 0
			};
		}

		private void CreateResource(string exportDir, string cacheDir, DeloFile f, Contact contact, bool persistent) {
			var fileContactName = string.Empty;
			if (contact != null)
			{
				// The contact prefix is the person's FIO, or else "department - organization", or
				// else the organization short name.
				if (contact.OfficialPerson != null) { fileContactName = contact.OfficialPerson.FIO; }
				else if (contact.Department != null) { fileContactName = string.Concat(contact.Department.Name, " - ", contact.Organization.ShortName); }
				else { fileContactName = contact.Organization.ShortName; }
			}
			
			// Invalid file name characters are replaced by "_" by splitting on them and joining.
			// For example, a prefix "X" and description "a:b" give "Xa_b".
			string name = string.Join("_", (fileContactName + f.Description).Split(Path.GetInvalidFileNameChars()));

			// A description that already ends with the file's extension loses it, so the extension
			// is not doubled. The comparison is case-sensitive: "report.pdf" with ".pdf" becomes
			// "report".
			if (Path.GetExtension(name) == f.Extension) {
				name = Path.GetFileNameWithoutExtension(name);
			}

			if (name != null) {
				name = name.Trim();
			}

			// Names longer than 100 characters are cut to 100 and trimmed again.
			if (name != null && name.Length > 100) {
				name = name.Remove(100).Trim();
			}

			if (this._settings.ReplaceInacceptibleSymbols) name = XmlHelper.RemoveControlCharacters( name );

			// UID is the count before adding, so resource UIDs run 0, 1, 2 and so on, in the order
			// they are registered.
			ResourceInfo fileResource = new ResourceInfo { UID = this._resourceList.Count() };
			// A PDF whose name ends in "-Comments" keeps its plain name. All others get the file
			// LID in brackets, for example "Letter[345].docx".
			if (name.EndsWith("-Comments") && f.Extension.ToLower() == ".pdf") {
				fileResource.UniqueName = string.Format("{0}{1}", name, f.Extension);
			} else {
				fileResource.UniqueName = string.Format("{0}[{1}]{2}", name, f.LID, f.Extension);
			}

			this._resourceList.Add(fileResource);
			// Links the file back to its resource entry in the passport.
			f.ResourceID = fileResource.UID;

			// The server writes the body into exportDir, and the file is then moved to the cache.
			// A failure is logged, but the resource stays registered.
			try {
				string filePath = Path.Combine(exportDir, fileResource.UniqueName);
				CmdArguments arguments = new CmdArguments { { "aISN_REF_FILE", int.Parse(f.LID) }, { "aFilename", filePath } };
				this._iDeloApi.Execute("GET_FILE_WF", ref arguments);
				MoveFileToCache(cacheDir, f, fileResource, filePath, persistent);
			}
			catch (Exception ex) {
				Logger.Error(ex.Message, ex);
			}

			// Signature resources follow the body. The first is "<name>.sig" and later ones
			// "<name>.2.sig", "<name>.3.sig", for example "Letter[345].docx.2.sig". Each signature
			// is downloaded on its own, and a failure skips only that one.
			var edsNum = 0;
			foreach (EDS eds in f.EDS) {
				try {
					edsNum++;
					var edsFileResource = new ResourceInfo { UID = this._resourceList.Count() };
					string s = edsNum == 1 ? "" : "." + edsNum.ToString(CultureInfo.InvariantCulture);
					edsFileResource.UniqueName = fileResource.UniqueName + s + ".sig";
					this._resourceList.Add(edsFileResource);
					eds.ResourceID = edsFileResource.UID;
					string edsFilePath = Path.Combine(exportDir, edsFileResource.UniqueName);
					CmdArguments edsArguments = new CmdArguments { { "aISN_REF_FILE_EDS", int.Parse(eds.LID) }, { "aFilename", edsFilePath } };
					this._iDeloApi.Execute("GET_FILE_EDS_WF", ref edsArguments);
					MoveFileToCache(cacheDir, f, edsFileResource, edsFilePath, persistent);
				}
				catch (Exception ex) {
					Logger.Error(ex.Message, ex);
				}
			}
		}

		/// <summary>
		/// For each file's entity key, finds the cache folder cacheDir/type/ISN and lists its files
		/// other than the persistent and timestamp markers.
		/// </summary>
		private static void CleanupUnusedCacheFiles(string cacheDir, IEnumerable<DeloFile> files) {
			var keys = files.Select(f => new { f.EntityType, f.EntityIsn });
			foreach (var k in keys) {
				string containerDir = Path.Combine(Path.Combine(cacheDir, k.EntityType), k.EntityIsn.ToString());
				if (Directory.Exists(containerDir)) {
					var cacheFiles = from f in Directory.GetFiles(containerDir) 
									 select new FileInfo(f) 
									 into fi 
									 where (fi.Name != "persistent" && fi.Name != "timestamp") 
									 select fi;
				}
			}
		}

		private static void MoveFileToCache(string cacheDir, DeloFile f, ResourceInfo fileResource, string filePath, bool persistent) {
			// The cache folder is cacheDir/EntityType/EntityIsn, for example cache/doc/12345. The
			// persistent marker is created only together with a new folder, so an existing folder
			// keeps its previous marker state.
			string containerDir = Path.Combine(cacheDir, f.EntityType);
			containerDir = Path.Combine(containerDir, f.EntityIsn.ToString());
			if (!Directory.Exists(containerDir))
			{
				Directory.CreateDirectory(containerDir);
				if (persistent)
				{
					using (File.Create(Path.Combine(containerDir, "persistent"))) { }
				}
			}
			var cacheFilePath = Path.Combine(containerDir, fileResource.UniqueName);
			bool overwriteExisting = true;
			// When a cached copy already exists, the MD5 of both files decides. On a match the
			// cached copy is kept and the download is deleted. In both branches the downloaded
			// file leaves exportDir.
			if (File.Exists(cacheFilePath)) {
				string h1, h2;
				using (var hasher = MD5.Create()) {
					using (var f1 = File.OpenRead(cacheFilePath)) {
						var data = hasher.ComputeHash(f1);
						h1 = Convert.ToBase64String(data);
					}
					using (var f2 = File.OpenRead(filePath))
					{
						var data = hasher.ComputeHash(f2);
						h2 = Convert.ToBase64String(data);
					}
				}
				if (h1 == h2)
				{
					overwriteExisting = false;
				}
			}
			
			if (overwriteExisting)
			{
				try
				{
					// A named mutex per file LID serializes cache writes for the same file across
					// processes. An AbandonedMutexException still gives ownership, so it is
					// ignored and the work goes on.
					using (Mutex mtx = new Mutex(false, "BCase#" + f.LID))
					{
						try { mtx.WaitOne(); } catch (AbandonedMutexException) { }
						try {
							try
							{
								// The old copy is deleted and the download moved in its place;
								// errors in this step are ignored.
								if (File.Exists(cacheFilePath)) { File.Delete(cacheFilePath); }
								File.Move(filePath, cacheFilePath);
							}
							catch { }
							FileInfo fi = new FileInfo(cacheFilePath);
							// Replacing a non-PDF file also removes its PDF sibling of the same
							// base name. For example, replacing "x[1].docx" deletes "x[1].pdf".
							if (!cacheFilePath.ToLower().EndsWith(".pdf"))
							{
								var pdfFilePath = cacheFilePath.Substring(0, cacheFilePath.Length - fi.Extension.Length) + ".pdf";
								if (File.Exists(pdfFilePath))
								{
									try
									{
										File.Delete(pdfFilePath);
									}
									catch { }
								}
							}
							// The ".log" sibling is removed the same way, but without its own
							// catch. An error there reaches the outer catch and is logged, and the
							// finally still releases the mutex.
							if (!cacheFilePath.ToLower().EndsWith(".log"))
							{
								var pdfFilePath = cacheFilePath.Substring(0, cacheFilePath.Length - fi.Extension.Length) + ".log";
								if (File.Exists(pdfFilePath))
								{
									File.Delete(pdfFilePath);
								}
							}
						} finally {
							mtx.ReleaseMutex();
						}
					}
				}
				catch (Exception ex)
				{
					Logger.Error(ex.Message, ex);
				}
			}
			else
			{
				File.Delete(filePath);
			}
			// The timestamp file is recreated on every call, so its creation time tracks the
			// folder's latest use. Errors are ignored.
			var timestampFilePath = Path.Combine(containerDir, "timestamp");
			try {
				if (File.Exists(timestampFilePath)) File.Delete(timestampFilePath);
				using (File.Create(timestampFilePath)) { }
			}
			catch (Exception) { }
			
		}

		public bool CanViewFile(REF_FILE_Entity rf) {
			CmdArguments arguments = new CmdArguments();
			// Asks FILE_RIGHTS whether the user holds "fileread" on this file, passing the file's
			// kind, security level, lock, category and owner card. Exceptions from the call reach
			// the caller.
			arguments.Add("a_USER_ISN", this.AccessibleToWho.ISN_LCLASSIF);
			arguments.Add("a_isn_ref_file", rf.ISN_REF_FILE);
			arguments.Add("a_KIND_DOC", (int) rf.KIND_DOC);
			arguments.Add("a_securlevel", rf.SECURLEVEL ?? 0);
			arguments.Add("a_isn_user_lock", rf.ISN_USER_LOCK);
			arguments.Add("a_category", rf.CATEGORY);
			arguments.Add("a_isn_ref_doc", rf.ISN_REF_DOC);
			arguments.Add("a_Rights", "fileread");
			arguments.Add("a_card", null);
			this._iDeloApi.Execute("FILE_RIGHTS", ref arguments);

			// The server returns a comma-separated rights string in a_Rights, and access is
			// granted only when it contains ",fileread".
			return arguments["a_Rights"].ToString().Contains(",fileread");
		}

		public bool CanViewTask(RESOLUTION_Entity res) {
			try {
				CmdArguments arguments = new CmdArguments();
				// Asks RES_RIGHTS for "view" on this resolution; access is granted when the
				// returned aRights contains ",view".
				arguments.Add("aUisn", this.AccessibleToWho.ISN_LCLASSIF);
				arguments.Add("aIsn", res.ISN_RESOLUTION);
				arguments.Add("aKind", res.KIND_RESOLUTION);
				arguments.Add("aRights", "view");
				arguments.Add("acard", null);

				this._iDeloApi.Execute("RES_RIGHTS", ref arguments);
				string rights = arguments["aRights"].ToString();
				bool result = rights.Contains(",view");
				return result;
			}
			catch (Exception ex) {
				// Any error counts as no access, so CreateTask leaves the resolution out.
				Logger.Error(ex.Message, ex);
				return false;
			}
		}

		private IEnumerable<AdditionalField> UsderFolderToAdditionalFields(UserFolder folder) {
			// Each folder gives a single text field, with both its group and its value set to the
			// folder name.
			List<AdditionalField> result = new List<AdditionalField>() { 
				new AdditionalField {
					Group = folder.Name,
					Name = "_bc_FOLDER_NAME", 
					Type = AdditionalFieldType.Text,
					Value = folder.Name
				}
			};
			return result;
		}

		private bool SaveObjectInTransaction(IPersistent obj, ISession session, ref int attempts, Exception currentException) {
			// Each SqlException rolls back, adds an attempt and retries through recursion. Once
			// attempts reaches 10 it throws, with the last SqlException as inner exception. Other
			// exceptions are logged and rethrown. The counter is passed by ref, so callers reset
			// it for each object; the method returns only true.
			if (attempts >= 10) throw new Exception("Maximum attempts saving object achieved", currentException);
			bool isSuccessfull = false;
			Exception exception = null;
			using (ITransaction tx = session.BeginTransaction(System.Data.IsolationLevel.Serializable)) {
				try {
					session.SaveOrUpdate(obj);
					tx.Commit();
					isSuccessfull = true;
				} catch (System.Data.SqlClient.SqlException ex) {
					try {
						tx.Rollback();
					} catch {}
					attempts += 1;
					exception = ex;
				} catch (Exception ex) {
					Logger.Error(ex.Message, ex);
					throw;
				}
			}
			if (!isSuccessfull) {
				return SaveObjectInTransaction(obj, session, ref attempts, exception);
			}
			return isSuccessfull;
		}


		private bool DeleteObjectsInTransaction(IEnumerable<SOLDEVO.Briefcase.Common.DAL.DeloEntity> objs, ISession session, ref int attempts, Exception currentException) {
			// Uses the same retry rule, with all deletions in one transaction. On a retry the objs
			// sequence is enumerated again, so lazy queries are evaluated anew.
			if (attempts >= 10) throw new Exception("Maximum attempts saving object achieved", currentException);
			bool isSuccessfull = false;
			Exception exception = null;
			using (ITransaction tx = session.BeginTransaction(System.Data.IsolationLevel.Serializable))
			{
				try
				{
					foreach (var obj in objs) {
						session.Delete(obj);
					}
					tx.Commit();
					isSuccessfull = true;
				}
				catch (System.Data.SqlClient.SqlException ex) {
					try
					{
						tx.Rollback();
					}
					catch { }
					attempts += 1;
					exception = ex;
				}
				catch (Exception ex)
				{
					Logger.Error(ex.Message, ex);
					throw;
				}
			}
			if (!isSuccessfull) {
				return DeleteObjectsInTransaction(objs, session, ref attempts, exception);
			}
			return isSuccessfull;
		}

		/// <summary>
		/// Сохраняет пакет в базу данных.
		/// </summary>
		public void SaveToDatabase() {
			// Groups tasks under documents as Save does, but without ordering by Weight.
			foreach (var doc in this._passport.DocumentList.Document.Where(doc => !doc.Ignore)) {
				doc.TaskList = new TaskList();
				doc.TaskList.Task.AddRange(this._passport.TaskList.Task.Where(t => t.DocumentID == doc.DocumentID && !t.Ignore));
				Logger.Debug("Document: " + doc.DocumentID + "; tasks count: " + doc.TaskList.Task.Count);
			}

			UserRepository userRepo = new UserRepository();

			// These accumulators are passed to ExportConverter.Convert for every document and are
			// not cleared between documents. The orphan checks and saves below use them.
			var groups = new List<Common.DAL.BCGroup>();
			var accesss = new List<Common.DAL.Access>();
			var rubrics = new List<Common.DAL.BCRubric>();
			var contacts = new List<Common.DAL.Contact>();
			var folders = new List<Common.DAL.Folder>();
			var organizations = new List<Common.DAL.Organization>();
			var contactDepartments = new List<Common.DAL.ContactDepartment>();
			var officialPersons = new List<Common.DAL.OfficialPerson>();
			var privatePersons = new List<Common.DAL.PrivatePerson>();
			var regions = new List<Common.DAL.Region>();
			var files = new List<Common.DAL.DeloFile>();
			var eds = new List<Common.DAL.EDS>();
			var visas = new List<Common.DAL.Visa>();
			var approvals = new List<Common.DAL.Approval>();
			var links = new List<Common.DAL.Link>();
			var linkTypes = new List<Common.DAL.LinkType>();
			var tasks = new List<Common.DAL.Task>();
			var executions = new List<Common.DAL.ExecutionStatus>();
			var categories = new List<Common.DAL.Category>();

			using (ISession session = NHibernateHelper.OpenSession()) {
				#region folder migration
				// Folder sync runs in its own serializable transaction. A failure is logged and
				// rolled back, and the document loop still runs afterwards.
				using (ITransaction tx = session.BeginTransaction(System.Data.IsolationLevel.Serializable)) {
					try {
						if (this._passport.Folders != null) {
							DateTime? foldersChanged = null;
							Logger.Debug("Folders count: " + this._passport.Folders.Count);
							Boolean folderChanged = false;
							foreach (var folder in this._passport.Folders) {
								// Конвертация папок Частного офиса в папки БС
								var f = ExportConverter.Convert(folder);

								// Поиск содержимого папок и объединение данных по необходимости

								var origF = session.Get<Common.DAL.Folder>(f.LID);
								// A folder counts as changed when it is not yet stored or any
								// compared field differs. Unchanged folders are replaced by the
								// stored instance, so the folders list holds persisted objects.
								var isChanged = origF == null;
								if (!isChanged) {
									isChanged = (origF.Initial != f.Initial);
									isChanged = isChanged || (origF.FormattedComment != f.FormattedComment);
									isChanged = isChanged || (origF.Color != f.Color);
									isChanged = isChanged || (origF.Comment != f.Comment);
									isChanged = isChanged || (origF.FolderType != f.FolderType);
									isChanged = isChanged || (origF.Name != f.Name);
									isChanged = isChanged || (origF.Order != f.Order);
									isChanged = isChanged || (origF.Style != f.Style);
									isChanged = isChanged || (origF.UserId != f.UserId);
									isChanged = isChanged || (origF.RubricId != f.RubricId);
								}
								if (isChanged)
								{
									session.SaveOrUpdate(f);
									folderChanged = true;
								}
								else
								{
									f = origF;
								}
								// The FOLDERS stamp is the latest Changed among all folders,
								// whether saved or reused.
								if (foldersChanged == null || foldersChanged < f.Changed) { foldersChanged = f.Changed; }
								folders.Add(f);
							}

							this._passport.Header.FOLDERS = foldersChanged;
							Logger.Debug("Folders changed: " + this._passport.Header.FOLDERS);
							if (folderChanged)
							{
								// Any saved folder queues one CHANGE/FOLDERS message for the chief
								// inside the same transaction.
								var message = new SocketMessage() { Receiver = this.Chief.Email, Type = "CHANGE", Text = "FOLDERS", Priority = 0.5f };
								new UserRepository().SaveMessageForChief(message, this.Chief, session);
							}
						}
						tx.Commit();
					} catch (Exception ex) {
						Logger.Error(ex.Message, ex);
						try {
							tx.Rollback();
						} catch {
						}
					}
				}
				#endregion
				foreach (var doc in this._passport.DocumentList.Document) {
					bool isDocumentSaved = true;
					if (doc != null) {
						Common.DAL.Document document = null;
						// This transaction only scopes the reads made by the conversion, and it is
						// disposed without Commit.
						using (ITransaction tx = session.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted)) {
							document = ExportConverter.Convert(doc, accesss, groups, rubrics, contacts, folders, organizations, contactDepartments, officialPersons, privatePersons, regions, files, eds, visas, approvals, links, linkTypes, tasks, executions, categories, session);
						}
						var att = 0;
						// A null conversion result skips saving and all the cleanup for this
						// document.
						isDocumentSaved = (document != null) && this.SaveObjectInTransaction(document, session, ref att, null);
						if (isDocumentSaved) {
							// Stored files, tasks, visas and approvals of this document whose LID
							// is absent from the collected lists are deleted, each kind in its own
							// retried transaction.
							var origFiles = userRepo.GetDocumentFiles(document, session);
							var orphFiles = origFiles.Where(f => files.All(df => df.LID != f.LID));
							Logger.Debug("Deleting files");
							att = 0;
							this.DeleteObjectsInTransaction(orphFiles, session, ref att, null);

							var origTasks = userRepo.GetDocumentTasks(document, session);
							var orphTasks = origTasks.Where(t => tasks.All(dt => dt.LID != t.LID));
							Logger.Debug("Deleting tasks");
							att = 0;
							this.DeleteObjectsInTransaction(orphTasks, session, ref att, null);


							var origVisas = userRepo.GetDocumentVisas(document, session);
							var orphVisas = origVisas.Where(v => visas.All(dv => dv.LID != v.LID));
							Logger.Debug("Deleting visas");
							att = 0;
							this.DeleteObjectsInTransaction(orphVisas, session, ref att, null);

							var origApprovals = userRepo.GetDocumentApprovals(document, session); 
							var orphApprovals = origApprovals.Where(a => approvals.All(da => da.LID != a.LID));
							Logger.Debug("Deleting approvals");
							att = 0;
							this.DeleteObjectsInTransaction(orphApprovals, session, ref att, null);
							Logger.Debug("Tasks: " + tasks.Count);
							Logger.Debug("Orig. tasks: " + this._passport.TaskList.Task.Count);

							// Then every collected task, visa, approval, link and file is saved in
							// its own transaction, with a fresh attempt counter.
							foreach (var t in tasks)
							{
								att = 0;
								this.SaveObjectInTransaction(t, session, ref att, null);
							}
							foreach (var v in visas)
							{
								att = 0;
								this.SaveObjectInTransaction (v, session, ref att, null);
							}
							foreach (var a in approvals) {
								att = 0;
								this.SaveObjectInTransaction(a, session, ref att, null);
							}
							foreach (var l in links) {
								att = 0;
								this.SaveObjectInTransaction(l, session, ref att, null);
							}
							foreach (var f in files)
							{
								att = 0;
								this.SaveObjectInTransaction(f, session, ref att, null);
							}

						}
					}
				}
			}
		}
	}
}
