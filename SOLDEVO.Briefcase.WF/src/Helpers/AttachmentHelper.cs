/*
 * Adds the files from a reply to a document or project card through the SAVE_FILE_WF command, then
 * attaches their electronic signatures through ADD_FILE_EDS. LoadAttachments goes through each
 * file entry of an operation. For each one it resolves the name inside the unload directory and
 * builds a description, a security level and an access list. It then picks one of four save
 * routines from the DeloApiHelperScript CheckSupport flags. The file ISN that comes back is what
 * the signature is attached to, and a second signature can go onto the card's existing original
 * file. The card, sub-entity, chief, settings and log dictionary passed to the constructor are
 * read by every step.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Briraria.Delo.Common;
using Briraria.Delo96.Api.Entities;
using log4net;
using Briraria.Delo96.Api;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.Types;

namespace SOLDEVO.Briefcase.WF.Helpers
{
    /// <summary>
    /// Хелпер-класс для добавления вложений к элементам дела
    /// </summary>
    public class AttachmentHelper
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AttachmentHelper));
        /// <summary>
        /// Passed as aKind_Doc when a file is placed on the resolution. This value also makes the
        /// save send security 1 and empty access dues.
        /// </summary>
        private const int KindDocResolution = 4;
        /// <summary>
        /// Passed as aKind_Doc for project cards, which have no KIND_DOC of their own.
        /// </summary>
        private const int KindDocProject = 7;
        /// <summary>
        /// Must be a DOC_RC_Entity or a PRJ_RC_Entity, because the code casts to one or the other
        /// wherever the card type matters.
        /// </summary>
        private readonly EntityBase _entity;
        /// <summary>
        /// Read as RESOLUTION_Entity for document cards and as PRJ_VISA_SIGN_Entity for project
        /// cards. Any other type fails with a null reference or a cast error when the parent,
        /// category or signer is built.
        /// </summary>
        private readonly EntityBase _subEntity;
        /// <summary>
        /// Supplies the name used in generated descriptions, the departments for access lists and,
        /// on the 810 route, the fallback security level.
        /// </summary>
        private readonly Chief _chief;
        private readonly BaseSettings _settings;
        /// <summary>
        /// Handed on to SettingsHelper.WriteInfoLog with each success message.
        /// </summary>
        private readonly Dictionary<string, object> _logDic;

        /// <summary>
        /// Only stores the references. Nothing is checked or loaded until LoadAttachments runs.
        /// </summary>
        public AttachmentHelper(EntityBase entity, EntityBase subEntity, Chief chief, BaseSettings settings, Dictionary<string, object> logDic)
        {
            _logDic = logDic;
            _settings = settings;
            _chief = chief;
            _subEntity = subEntity;
            _entity = entity;
        }

        /// <summary>
        /// Загрузка вложений
        /// </summary>
        /// <param name="operation">Тип действия обработки дела</param>
        /// <param name="unLoadAttachmentsPath">Имя директории выгрузки вложений</param>
        /// <param name="makeResolution">Признак создания резолюции</param>
        public void LoadAttachments(Operation operation, string unLoadAttachmentsPath, bool makeResolution)
        {
            // A null file list means there is nothing to do. An empty list simply runs no
            // iterations.
            if (operation.File == null)
                return;

            // Files are handled in list order. An exception thrown for one entry (a missing file,
            // a bad name, a failed save) ends the loop, and the files saved before it stay saved.
            operation.File.ForEach(file =>
            {
                var fileId = file.Id;
                // The hard-copy marker is not a real ISN. Clearing it below makes the entry count
                // as a new file, and isHardCopy later sets the category to the marker text.
                var isHardCopy = fileId == "EDS Hard Copy";

                if (isHardCopy)
                {
                    // fileId begins as the entry's Id. It changes only when an attachment is
                    // saved, so for an entry without an attachment the signature goes onto the
                    // original Id.
                    fileId = "";
                    file.Id = "";
                }

                // Looks up the card's existing file record whose ISN equals Id. Id must parse as
                // an integer, or int.Parse throws. A card that is not a document is cast to a
                // project. The result is null when Id is empty or nothing matches, and later
                // helpers then fall back to values from the card.
                var originalFile = !string.IsNullOrEmpty(file.Id) ? _entity is DOC_RC_Entity ? (((DOC_RC_Entity)_entity).REF_FILE_List.FirstOrDefault(refFile => refFile.ISN_REF_FILE == int.Parse(file.Id))) : (((PRJ_RC_Entity)_entity).REF_FILE_List.FirstOrDefault(refFile => refFile.ISN_REF_FILE == int.Parse(file.Id))) : null;

                // An entry without AttachmentName carries no new content and only adds signatures
                // to the file named by Id.
                if (!string.IsNullOrEmpty(file.AttachmentName))
                {
                    string fileName = CombineAttachmentPath(unLoadAttachmentsPath, file.AttachmentName);
                    if (!File.Exists(fileName))
                        throw new Exception(string.Format("Во вложениях сообщения-ответа отсутствует файл \"{0}\"", file.AttachmentName));

                    // A description sent with the entry is used as is. Otherwise one is built from
                    // the action, the chief's name and the original record.
                    var description = string.IsNullOrEmpty(file.Description) ? GetNewFileDescription(operation.Action, file, _chief.Name, originalFile) : file.Description;

                    if (DeloApiHelperScript.CheckSupport120())
                    {
                        // Action types not listed in the switch leave these at 0, 0 and null, and
                        // the save still runs with them.
                        int parentIsn = 0, kindDoc = 0;
                        string category = null;

                        Logger.Debug("Support 120: true; action: " + operation.Action);

                        switch (operation.Action)
                        {
                            case ActionType.PROCESS_RES_PROJECT:
                            case ActionType.CREATE_INITIATIVE_RESOLUTION:
                                // The main card is the parent unless the file is a hard copy, or
                                // it is secure, no resolution is being made and it is not a
                                // comments PDF. In those cases it goes on the resolution. Example:
                                // Secure true, makeResolution false and name report.pdf give the
                                // resolution's ISN. This EndsWith is case-sensitive, unlike the
                                // comments check in the save routines.
                                parentIsn = !isHardCopy && (makeResolution || !file.Secure || file.AttachmentName.EndsWith("-Comments.pdf")) ? (_entity is DOC_RC_Entity ? ((DOC_RC_Entity)_entity).ISN_DOC : ((PRJ_RC_Entity)_entity).ISN_PRJ) : (_subEntity as RESOLUTION_Entity).ISN_RESOLUTION;
                                Logger.Debug("Attachment's parent ISN: " + parentIsn);
                                // Uses the same condition as the parent, so the kind always
                                // matches the card the file is placed on.
                                kindDoc = !isHardCopy && (makeResolution || !file.Secure || file.AttachmentName.EndsWith("-Comments.pdf")) ? (_entity is DOC_RC_Entity ? (int)((DOC_RC_Entity)_entity).KIND_DOC : KindDocProject) : KindDocResolution;
                                category = isHardCopy ? "EDS Hard Copy" : string.Empty;
                                break;
                            case ActionType.PROCESS_VISA:
                            case ActionType.PROCESS_SIGN:
                                // Visa and sign actions expect a project card and a visa/sign
                                // sub-entity. The signer's DUE_PERSON becomes the file category.
                                parentIsn = ((PRJ_RC_Entity)_entity).ISN_PRJ;
                                Logger.Debug("Attachment's parent ISN: " + parentIsn);
                                kindDoc = KindDocProject;
                                category = ((PRJ_VISA_SIGN_Entity)_subEntity).DUE_PERSON;
                                Logger.Debug("Attachment's category: " + category);
                                break;
                        }

                        // The highest flag wins: 140, else 130, else the 811 routine, without
                        // CheckSupport811 being consulted on this path. Resolution-kind files get
                        // security 1 and empty access dues instead of computed values.
                        if (DeloApiHelperScript.CheckSupport140())
                            fileId = LoadAttachment14(
                                1,
                                null,
                                parentIsn,
                                kindDoc,
                                description,
                                category,
                                kindDoc == KindDocResolution ? 1 : GetSequrityId(_entity, file, originalFile),
                                default(int?),
                                fileName,
                                kindDoc == KindDocResolution ? "" : GetFileAccessDues(_entity, file, originalFile, operation)
                                );
                        else if (DeloApiHelperScript.CheckSupport130())
                            fileId = LoadAttachment13(
                                1,
                                null,
                                parentIsn,
                                kindDoc,
                                description,
                                category,
                                kindDoc == KindDocResolution ? 1 : GetSequrityId(_entity, file, originalFile),
                                default(int?),
                                fileName,
                                kindDoc == KindDocResolution ? "" : GetFileAccessDues(_entity, file, originalFile, operation)
                                );
                        else
                            fileId = LoadAttachment811(
                                1,
                                null,
                                parentIsn,
                                kindDoc,
                                description,
                                category,
                                kindDoc == KindDocResolution ? 1 : GetSequrityId(_entity, file, originalFile),
                                default(int?),
                                fileName,
                                kindDoc == KindDocResolution ? "" : GetFileAccessDues(_entity, file, originalFile, operation)
                            );

                        Logger.Debug("Added file ID: " + fileId);
                    }
                    else
                    {
                        // Without 120 support the file always goes on the main card. The category
                        // is the hard-copy marker, empty for documents, or the signer's DUE_PERSON
                        // for projects. The 810 routine takes no access dues, uses
                        // GetSequrityId810 and a lock flag of 0.
                        Logger.Debug("Support 811: " + DeloApiHelperScript.CheckSupport811());
                        fileId = DeloApiHelperScript.CheckSupport811() ? LoadAttachment811(
                            1,
                            null,
                            (_entity is DOC_RC_Entity) ? ((DOC_RC_Entity)_entity).ISN_DOC : ((PRJ_RC_Entity)_entity).ISN_PRJ,
                            (_entity is DOC_RC_Entity) ? (int)((DOC_RC_Entity)_entity).KIND_DOC : KindDocProject,
                            description,
                            isHardCopy ? "EDS Hard Copy" : (_entity is DOC_RC_Entity) ? string.Empty : ((PRJ_VISA_SIGN_Entity)_subEntity).DUE_PERSON,
                            GetSequrityId(_entity, file, originalFile),
                            default(int?),
                            fileName,
                            GetFileAccessDues(_entity, file, originalFile, operation)
                            )
                        : LoadAttachment810(
                            1,
                            null,
                            (_entity is DOC_RC_Entity) ? ((DOC_RC_Entity)_entity).ISN_DOC : ((PRJ_RC_Entity)_entity).ISN_PRJ,
                            (_entity is DOC_RC_Entity) ? (int)((DOC_RC_Entity)_entity).KIND_DOC : KindDocProject,
                            description,
                            isHardCopy ? "EDS Hard Copy" : (_entity is DOC_RC_Entity) ? string.Empty : ((PRJ_VISA_SIGN_Entity)_subEntity).DUE_PERSON,
                            GetSequrityId810(_entity, file, originalFile),
                            0,
                            fileName);
                    }

                    SettingsHelper.WriteInfoLog(_settings, this, Logger, _logDic, "Файл \"{0}\" успешно добавлен под имененем {1}", file.AttachmentName, description);
                }

                // The signature is attached only when there is a file ISN. That ISN comes either
                // from the save above or from the original Id. A failed save throws.
                if (file.EDS != null && !string.IsNullOrEmpty(fileId))
                {
                    // The signature file must exist in the unload directory. A missing file throws
                    // and ends the whole loop, while errors in the signing calls below are only
                    // logged.
                    string fileName = CombineAttachmentPath(unLoadAttachmentsPath, file.EDS.AttachmentName);
                    Logger.Debug("EDS file name: " + fileName);
                    Logger.Debug("file.AttachmentName: " + file.AttachmentName);

                    if (!File.Exists(fileName))
                        throw new Exception(string.Format("Во вложениях сообщения-ответа отсутствует файл ЭЦП \"{0}\"", file.EDS.AttachmentName));

                    if (!string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(fileId))
                    {
                        try
                        {
                            // The same sign kind is computed for every file of one operation,
                            // since it depends only on the action.
                            var signKind = GetSignKind(operation);

                            if (DeloApiHelperScript.CheckSupport120())
                            {
                                // The flag is 0 for document cards and 1 for project cards. The
                                // signer is the resolution's DUE or the visa/sign DUE_PERSON. The
                                // signing date is converted to local time here but not for the
                                // original-file signature further down. Only this route sends a
                                // note.
                                AddFileEds120(fileId, signKind, _entity is DOC_RC_Entity ? (_subEntity as RESOLUTION_Entity).DUE : (_subEntity as PRJ_VISA_SIGN_Entity).DUE_PERSON, _entity is DOC_RC_Entity ? 0 : 1,
                                    File.ReadAllBytes(fileName), file.EDS.Date.ToLocalTime(), file.EDS.CertificateOwner, GetEdsNoteText(operation, signKind));
                            }
                            else if (DeloApiHelperScript.CheckSupport811())
                            {
                                AddFileEds811(fileId, signKind, _entity is DOC_RC_Entity ? (_subEntity as RESOLUTION_Entity).DUE : (_subEntity as PRJ_VISA_SIGN_Entity).DUE_PERSON, _entity is DOC_RC_Entity ? 0 : 1,
                                  File.ReadAllBytes(fileName), file.EDS.Date.ToLocalTime(), file.EDS.CertificateOwner);
                            }
                            else
                            {
                                // The 810 route sends only the signature body, with no date or
                                // certificate owner.
                                AddFileEds810(fileId, signKind, _entity is DOC_RC_Entity ? (_subEntity as RESOLUTION_Entity).DUE : (_subEntity as PRJ_VISA_SIGN_Entity).DUE_PERSON, _entity is DOC_RC_Entity ? 0 : 1, File.ReadAllBytes(fileName));
                            }

                            SettingsHelper.WriteInfoLog(_settings, this, Logger, _logDic,
                                "К файлу \"{0}\" успешно добавлена ЭЦП (имя файла \"{1}\")", fileId, file.EDS.AttachmentName);
                        }
                        catch (Exception exc)
                        {
                            // Signing errors that reach this point are logged, and the loop moves
                            // on to the next file. The saved attachment is not removed.
                            Logger.Error(exc.Message, exc);
                        }
                    }
                }

                // This signature goes onto file.Id, the pre-existing file, not onto a newly saved
                // ISN. The existence check comes first, so a missing signature file throws even
                // when the entry has no Id.
                if (file.EDSOriginal != null)
                {
                    string fileName = CombineAttachmentPath(unLoadAttachmentsPath, file.EDSOriginal.AttachmentName);
                    if (!File.Exists(fileName))
                        throw new Exception(string.Format("Во вложениях сообщения-ответа отсутствует файл ЭЦП оригинального файла \"{0}\"", file.EDSOriginal.AttachmentName));

                    if (!string.IsNullOrEmpty(file.Id))
                    {
                        try
                        {
                            var signKind = GetSignKind(operation);

                            // Project files get this signature only when the original record
                            // exists and has an empty category. Document files always get it.
                            if (CanAddFileEds(originalFile))
                            {
                                if (DeloApiHelperScript.CheckSupport120())
                                {
                                    AddFileEds120(file.Id, signKind, _entity is DOC_RC_Entity ? (_subEntity as RESOLUTION_Entity).DUE : (_subEntity as PRJ_VISA_SIGN_Entity).DUE_PERSON, _entity is DOC_RC_Entity ? 0 : 1,
                              File.ReadAllBytes(fileName), file.EDSOriginal.Date, file.EDSOriginal.CertificateOwner, GetEdsNoteText(operation, signKind));
                                }
                                else if (DeloApiHelperScript.CheckSupport811())
                                {
                                    AddFileEds811(file.Id, signKind, _entity is DOC_RC_Entity ? (_subEntity as RESOLUTION_Entity).DUE : (_subEntity as PRJ_VISA_SIGN_Entity).DUE_PERSON, _entity is DOC_RC_Entity ? 0 : 1,
                                          File.ReadAllBytes(fileName), file.EDSOriginal.Date, file.EDSOriginal.CertificateOwner);
                                }
                                else
                                {
                                    AddFileEds810(file.Id, signKind, _entity is DOC_RC_Entity ? (_subEntity as RESOLUTION_Entity).DUE : (_subEntity as PRJ_VISA_SIGN_Entity).DUE_PERSON, _entity is DOC_RC_Entity ? 0 : 1, File.ReadAllBytes(fileName));
                                }

                                // This message names the attachment, while the one for the new
                                // file's signature names its ISN.
                                SettingsHelper.WriteInfoLog(_settings, this, Logger, _logDic,
                                    "К оригинальному файлу \"{0}\" успешно добавлена ЭЦП (имя файла \"{1}\")", file.AttachmentName, file.EDSOriginal.AttachmentName);
                            }
                        }
                        catch (Exception exc)
                        {
                            Logger.Error(exc.Message, exc);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Joins the name to the unload directory and rejects any result that resolves outside it.
        /// Example: base C:\out and name ..\x.pdf resolve to C:\x.pdf, which does not start with
        /// C:\out\, so it throws.
        /// </summary>
        private static string CombineAttachmentPath(string basePath, string attachmentName)
        {
            var fileName = Path.Combine(basePath, attachmentName);
            // An empty base counts as the current directory. The separator appended next keeps a
            // sibling folder such as C:\out2 from passing the prefix test for C:\out.
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;

            // A rooted name makes Path.Combine return the name itself, which then passes only if
            // it lies under the base. The comparison ignores case.
            if (!Path.GetFullPath(fileName).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                throw new Exception(string.Format("Недопустимое имя файла во вложениях сообщения-ответа \"{0}\"", attachmentName));

            return fileName;
        }

        /// <summary>
        /// Получение вида подписи
        /// </summary>
        /// <param name="operation">действие</param>
        /// <returns></returns>
        private int GetSignKind(Operation operation)
        {
            // Maps the action to the sign-kind code sent to ADD_FILE_EDS. Sign actions give 3 when
            // IsSign is set, else 1. Visa actions look the visa type up in the VISA_TYPE_CL
            // classifier and give 2 when its ISN_LCLASSIF is 1, 5 for any other entry, or 1 when
            // it is not found. All other actions give 1.
            switch (operation.Action)
            {
                case ActionType.PROCESS_SIGN:
                    return operation.Sign.IsSign ? 3 : 1;
                case ActionType.PROCESS_VISA:
                    // Inside this case the action is PROCESS_VISA, so the id is read from
                    // operation.Visa.VisaType, which must be present.
                    var visaType = operation.Action == ActionType.PROCESS_VISA
                        ? operation.Visa.VisaType.Id
                        : (operation.Sign.IsSign ? "1" : "2");
                    var type = DeloApiHelperScript.GetClassifItemById("VISA_TYPE_CL", visaType);
                    if (type == null)
                        return 1;

                    return type.ISN_LCLASSIF == 1
                        ? 2
                        : 5;
                default:
                    return 1;
            }
        }

        private string GetEdsNoteText(Operation operation, int signKind)
        {
            // Only a project card with sign kind 2 gets a note, which is the visa type's
            // classifier name. GetSignKind returns 2 only for visa actions, so with its result the
            // Visa branch is the one taken.
            if (!(_entity is PRJ_RC_Entity) || signKind != 2)
                return null;

            var visaType = operation.Action == ActionType.PROCESS_VISA
                ? operation.Visa.VisaType.Id
                : (operation.Sign.IsSign ? "1" : "2");
            var type = DeloApiHelperScript.GetClassifItemById("VISA_TYPE_CL", visaType);
            if (type == null)
                return null;

            return type.CLASSIF_NAME;
        }

        /// <summary>
        /// Проверка секретности выгружаемого файла
        /// </summary>
        /// <param name="file">Инфо о файле</param>
        /// <returns>Истина - если файл секретный</returns>
        public static bool IsFileSecure(FileOperation file)
        {
            // Secure means the extension is .delox in any letter case or the entry's Secure flag
            // is set. AttachmentName must not be null, since FileInfo is built from it.
            var fileInfo = new FileInfo(file.AttachmentName);
            return (fileInfo.Extension.ToUpper() == ".DELOX") || file.Secure;
        }

        private int? GetSequrityId(EntityBase entity, FileOperation file, REF_FILE_Entity originalFile)
        {
            // Project cards get null. An existing file keeps the original record's SECURLEVEL, or
            // the card's own when the record is missing. A new file gets -1 if it is secure, else
            // 1.
            if (!(entity is DOC_RC_Entity))
                return null;

            if (!string.IsNullOrEmpty(file.Id))
                return originalFile == null ? (_entity as DOC_RC_Entity).SECURLEVEL : originalFile.SECURLEVEL;

            return IsFileSecure(file) ? -1 : 1;
        }

        private int? GetSequrityId810(EntityBase entity, FileOperation file, REF_FILE_Entity originalFile)
        {
            if (!(entity is DOC_RC_Entity))
                return null;

            if (!string.IsNullOrEmpty(file.Id))
                return originalFile == null ? (_entity as DOC_RC_Entity).SECURLEVEL : originalFile.SECURLEVEL;

            // Differs from GetSequrityId only for new secure files. It takes the chief's
            // SequrityId, or the card's SECURLEVEL when the chief has none, instead of -1.
            if (!IsFileSecure(file))
                return 1;

            if (!_chief.SequrityId.HasValue)
                return ((_entity as DOC_RC_Entity).SECURLEVEL);

            return _chief.SequrityId;
        }

        private static string GetNewFileDescription(ActionType actionType, FileOperation file, string fio, REF_FILE_Entity originalFile)
        {
            var fi = new FileInfo(file.AttachmentName);

            // A comments PDF keeps its own file name as the description. The match ignores case.
            if (fi.Name.ToLower().EndsWith("-Comments".ToLower() + ".pdf"))
                return fi.Name;

            // An entry tied to an existing file gets a description based on the original record.
            if (!string.IsNullOrEmpty(file.Id))
                return GetExecFileDescription(fi, fio, originalFile);

            // Other new files get the chief's name, a dd.MM.yyyy HH:mm timestamp and the
            // extension. For example, a.pdf becomes <name>_<timestamp>.pdf.
            if (actionType != ActionType.PROCESS_RES_PROJECT)
                return string.Format("{0}_{1}{2}", fio, DateTime.Now.ToString("dd.MM.yyyy HH:mm"), fi.Extension);

            // A non-secure resolution-project file puts its full name first, extension included,
            // so report.pdf becomes report.pdf_<name>_<timestamp>.pdf.
            if(!IsFileSecure(file))
                return string.Format("{0}_{1}_{2}{3}", fi.Name, fio, DateTime.Now.ToString("dd.MM.yyyy HH:mm"), fi.Extension);

            // A secure resolution-project file is titled as a resolution, followed by the chief's
            // name and the timestamp.
            return string.Format("Резолюция_{0}_{1}{2}", fio, DateTime.Now.ToString("dd.MM.yyyy HH:mm"), fi.Extension);
        }

        private static string GetExecFileDescription(FileInfo fInfo, string fio, REF_FILE_Entity originalFile)
        {
            // With an original record, the extension comes from its NAME and the text from its
            // DESCRIPTION. Without one, both come from the uploaded file name.
            string extension = originalFile == null ? fInfo.Extension.Trim() : new FileInfo(originalFile.NAME).Extension.Trim();
            string desc = originalFile == null ? fInfo.Name.Trim() : originalFile.DESCRIPTION.Trim();

            // A trailing extension is removed so it appears only once. DESCRIPTION Contract.docx
            // with NAME c.docx gives Contract_<name>_<timestamp>.docx. This EndsWith is
            // case-sensitive.
            if (desc.EndsWith(extension))
                desc = desc.Remove(desc.Length - extension.Length, extension.Length);

            return string.Format("{0}_{1}_{2}{3}", desc, fio, DateTime.Now.ToString("dd.MM.yyyy HH:mm"), extension);
        }

        private string GetFileAccessDues(EntityBase entity, FileOperation file, REF_FILE_Entity originalFile, Operation operation)
        {
            string dues = null;

            // Only document cards get an access list. Project cards always get null.
            if (entity is DOC_RC_Entity)
            {
                if (string.IsNullOrEmpty(file.Id))
                {
                    // A new secure file is opened to the chief's department, each worker's
                    // department and the departments of the resolution project's executors. The
                    // project is taken from the operation or from its initiative resolution.
                    if (IsFileSecure(file))
                    {
                        var departments = new List<DEPARTMENT_Entity> { DeloApiHelperScript.GetDepartment(_chief) };
                        departments.AddRange(_chief.Workers.Select(worker => DeloApiHelperScript.GetDepartment(worker)));

                        var resProject = operation.ResProject ?? (operation.InitiativeResolution == null ? null : operation.InitiativeResolution.ResProject);

                        if (resProject != null && resProject.Executor != null)
                            departments.AddRange(resProject.Executor.Select(e => DeloApiHelperScript.GetDepartmentById(int.Parse(e.Id))));

                        // Departments that the lookups did not find are dropped before DUE is
                        // read.
                        departments.RemoveAll(dep => dep == null);

                        // Duplicate DUE codes collapse and the rest are joined with a pipe, so
                        // departments A, B, A give A|B.
                        dues = string.Join("|", departments.Select(dep => dep.DUE).Distinct().ToArray());

                        if (resProject != null && resProject.Controller != null)
                            dues += "|" + resProject.Controller;
                    }
                }
                else if (originalFile != null)
                    dues = originalFile.REF_FILE_ACCESS_List != null && originalFile.REF_FILE_ACCESS_List.Any() ? string.Join("|", originalFile.REF_FILE_ACCESS_List.Select(fal => fal.DUE_DEP).ToArray()) : null;
            }

            return dues;
        }

        private bool CanAddFileEds(REF_FILE_Entity originalFile)
        {
            // Returns false only for project cards whose original record is missing or already has
            // a category.
            if (_entity is PRJ_RC_Entity && (originalFile == null || !string.IsNullOrEmpty(originalFile.CATEGORY)))
                return false;
            return true;
        }

        private string GetCommentFileIsn(string fileName, int isnDoc)
        {
            // Looks for an existing file on the card whose DESCRIPTION equals the uploaded file
            // name, ignoring case, and returns its ISN as text. The first match in list order
            // wins, and the result is null when nothing matches or the card type is neither
            // document nor project. isnDoc appears only in log lines.
            var fInfo = new FileInfo(fileName);

            Logger.Debug("ISN: " + isnDoc + "; Getting isn for file " + fInfo.Name);

            List<REF_FILE_Entity> refFiles = null;

            var doc = _entity as DOC_RC_Entity;
            if (doc != null)
                refFiles = doc.REF_FILE_List;
            else
            {
                var prj = _entity as PRJ_RC_Entity;
                if (prj != null)
                    refFiles = prj.REF_FILE_List;
            }

            if (refFiles == null)
                return null;

            foreach (var refFile in refFiles)
            {
                Logger.Debug("ISN: " + isnDoc + "; REF FILE DESCRIPTION: " + refFile.DESCRIPTION);
                if (refFile.DESCRIPTION.ToLower().Equals(fInfo.Name.ToLower()))
                {
                    Logger.Debug("ISN: " + isnDoc + "; REF FILE ISN: " + refFile.ISN_REF_FILE);
                    return refFile.ISN_REF_FILE.ToString();
                }
            }

            return refFiles.Where(refFileEntity => string.Equals(refFileEntity.DESCRIPTION.ToLower(), fInfo.Name.ToLower(), StringComparison.CurrentCultureIgnoreCase)).Select(refFileEntity => refFileEntity.ISN_REF_FILE.ToString()).FirstOrDefault();
        }

        private string LoadAttachment14(int action, string isnRefFile, int isnRc, int kindDoc, string description, string category, int? secur, int? lockFlag, string filename, string aFileAccessDues)
        {
            var isn = isnRefFile;

            // A comments PDF sent without an ISN reuses the ISN of an existing file with the same
            // description.
            if (filename.ToLower().EndsWith("-Comments".ToLower() + ".pdf") && isnRefFile == null)
                isn = GetCommentFileIsn(filename, isnRc);

            // An action of 1 becomes 2 once an ISN is known. Callers here always pass 1 and a null
            // ISN, so this happens only when a comments PDF matched an existing file. aDontDelFlag
            // 0 is sent only by this routine and LoadAttachment13.
            var arguments1 = new CmdArguments
                                        {
                                            { "action", action == 1 && isn != null ? 2 : action },
                                            { "aISN_REF_FILE", isn },
                                            { "aISN_RC", isnRc },
                                            { "aKind_Doc", kindDoc },
                                            { "aDescription", description },
                                            { "aCategory", category },
                                            { "aSecur", secur },
                                            { "aLockFlag", lockFlag },
                                            { "aFilename", filename },
                                            { "aFileAccessDues", aFileAccessDues },
                                            { "aDontDelFlag", 0 }
                                        };

            try
            {
                WorkContext.Current.Head.Execute("SAVE_FILE_WF", arguments1);
                // SAVE_FILE_WF writes the new file ISN back into the arguments. If the call fails,
                // the error is logged and rethrown, so the reply fails as a whole.
                return arguments1["aISN_REF_FILE"].ToString();
            }
            catch (Exception exc)
            {
                Logger.Error(exc.Message, exc);
                throw;
            }
        }

        /// <summary>
        /// Builds the same arguments and follows the same flow as LoadAttachment14. Save errors are
        /// logged and rethrown.
        /// </summary>
        private string LoadAttachment13(int action, string isnRefFile, int isnRc, int kindDoc, string description, string category, int? secur, int? lockFlag, string filename, string aFileAccessDues)
        {
            var isn = isnRefFile;

            if (filename.ToLower().EndsWith("-Comments".ToLower() + ".pdf") && isnRefFile == null)
                isn = GetCommentFileIsn(filename, isnRc);

            var arguments1 = new CmdArguments
                                        {
                                            { "action", action == 1 && isn != null ? 2 : action },
                                            { "aISN_REF_FILE", isn },
                                            { "aISN_RC", isnRc },
                                            { "aKind_Doc", kindDoc },
                                            { "aDescription", description },
                                            { "aCategory", category },
                                            { "aSecur", secur },
                                            { "aLockFlag", lockFlag },
                                            { "aFilename", filename },
                                            { "aFileAccessDues", aFileAccessDues },
                                            { "aDontDelFlag", 0 }
                                        };

            try
            {
                WorkContext.Current.Head.Execute("SAVE_FILE_WF", arguments1);
                return arguments1["aISN_REF_FILE"].ToString();
            }
            catch (Exception exc)
            {
                Logger.Error(exc.Message, exc);
                throw;
            }
        }

        /// <summary>
        /// Sends the signature as a blob with a_eds_body set to null, together with the certificate
        /// owner, signing date and note. Errors are logged and swallowed, so the caller still
        /// writes its success message.
        /// </summary>
        private static void AddFileEds120(string isnFile, int signKind, string duePerson, int flag, byte[] edsBody, DateTime signingDate, string certificateOwner, string noteText)
        {
            var arguments = new CmdArguments
                                {
                                    { "a_isn_ref_file", isnFile },
                                    { "a_eds_body", null },
                                    { "a_isn_sign_kind", signKind },
                                    { "a_due_person", duePerson },
                                    { "a_flag", flag },
                                    { "a_eds_body_blob", edsBody },
                                    { "a_certificate_owner", certificateOwner },
                                    { "a_signing_date", signingDate },
                                    { "a_note", noteText }
                                };

            try
            {
                Logger.Debug("Executing ADD_FILE_EDS");
                WorkContext.Current.Head.Execute("ADD_FILE_EDS", arguments);
            }
            catch (Exception exc)
            {
                Logger.Error(exc.Message, exc);
            }
        }

        /// <summary>
        /// Works like LoadAttachment14 but sends no aDontDelFlag. It is also the fallback inside
        /// the 120 path when neither 140 nor 130 is supported.
        /// </summary>
        private string LoadAttachment811(int action, string isnRefFile, int isnRc, int kindDoc, string description, string category, int? secur, int? lockFlag, string filename, string aFileAccessDues)
        {
            var isn = isnRefFile;

            if (filename.ToLower().EndsWith("-Comments".ToLower() + ".pdf") && isnRefFile == null)
                isn = GetCommentFileIsn(filename, isnRc);

            var arguments1 = new CmdArguments
                                        {
                                            { "action", action == 1 && isn != null ? 2 : action },
                                            { "aISN_REF_FILE", isn },
                                            { "aISN_RC", isnRc },
                                            { "aKind_Doc", kindDoc },
                                            { "aDescription", description },
                                            { "aCategory", category },
                                            { "aSecur", secur },
                                            { "aLockFlag", lockFlag },
                                            { "aFilename", filename },
                                            { "aFileAccessDues", aFileAccessDues }
                                        };

            Logger.Debug("Executing SAVE_FILE_WF");

            try
            {
                WorkContext.Current.Head.Execute("SAVE_FILE_WF", arguments1);
                return arguments1["aISN_REF_FILE"].ToString();
            }
            catch (Exception exc)
            {
                Logger.Error(exc.Message, exc);
                throw;
            }
        }

        /// <summary>
        /// Works like AddFileEds120 without the note. Errors are logged and not passed on.
        /// </summary>
        private static void AddFileEds811(string isnFile, int signKind, string duePerson, int flag, byte[] edsBody, DateTime signingDate, string certificateOwner)
        {
            var arguments = new CmdArguments
                                {
                                    { "a_isn_ref_file", isnFile },
                                    { "a_eds_body", null },
                                    { "a_isn_sign_kind", signKind },
                                    { "a_due_person", duePerson },
                                    { "a_flag", flag },
                                    { "a_eds_body_blob", edsBody },
                                    { "a_certificate_owner", certificateOwner },
                                    { "a_signing_date", signingDate }
                                };

            Logger.Debug("ADD_FILE_EDS");

            try
            {
                WorkContext.Current.Head.Execute("ADD_FILE_EDS", arguments);
            }
            catch (Exception exc)
            {
                Logger.Error(exc.Message, exc);
            }
        }

        /// <summary>
        /// The oldest save routine. It sends no access dues or aDontDelFlag and takes a plain int
        /// lock flag.
        /// </summary>
        private string LoadAttachment810(int action, string isnRefFile, int isnRc, int kindDoc, string description, string category, int? secur, int lockFlag, string filename)
        {
            string isn = isnRefFile;

            if (filename.ToLower().EndsWith("-Comments".ToLower() + ".pdf") && isnRefFile == null)
                isn = GetCommentFileIsn(filename, isnRc);

            var arguments1 = new CmdArguments
                                        {
                                            { "action", action == 1 && isn != null ? 2 : action },
                                            { "aISN_REF_FILE", isn },
                                            { "aISN_RC", isnRc },
                                            { "aKind_Doc", kindDoc },
                                            { "aDescription", description },
                                            { "aCategory", category },
                                            { "aSecur", secur },
                                            { "aLockFlag", lockFlag },
                                            { "aFilename", filename }
                                        };

            Logger.Debug("Executing SAVE_FILE_WF");

            try
            {
                WorkContext.Current.Head.Execute("SAVE_FILE_WF", arguments1);
                return arguments1["aISN_REF_FILE"].ToString();
            }
            catch (Exception exc)
            {
                Logger.Error(exc.Message, exc);
                throw;
            }
        }

        /// <summary>
        /// Sends only the file ISN, sign kind, signer, flag and signature blob.
        /// </summary>
        private static void AddFileEds810(string isnFile, int signKind, string duePerson, int flag, byte[] edsBody)
        {
            var arguments = new CmdArguments
                                {
                                    { "a_isn_ref_file", isnFile },
                                    { "a_eds_body", null },
                                    { "a_isn_sign_kind", signKind },
                                    { "a_due_person", duePerson },
                                    { "a_flag", flag },
                                    { "a_eds_body_blob", edsBody }
                                };

            Logger.Debug("ADD_FILE_EDS");

            try
            {
                WorkContext.Current.Head.Execute("ADD_FILE_EDS", arguments);
            }
            catch (SqlException exc)
            {
                Logger.Error(exc.Message, exc);
                // After a SqlException is logged, the same command runs once more. If that second
                // call fails, its exception reaches the catch in LoadAttachments, which logs it.
                // Other exception types from the first call are not caught here.
                WorkContext.Current.Head.Execute("ADD_FILE_EDS", arguments);
            }
        }
    }
}
