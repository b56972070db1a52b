/*
 * Translates in both directions between the exchange classes of the DeloExport namespace and the
 * NHibernate-mapped DAL entities, through overloads of one extension method, Convert. The import
 * overloads (exchange to DAL) take an open ISession and a set of lists shared across calls. Each
 * referenced entity is looked up first in its list, then by LID in the session, and only then
 * created; it is then filled, saved and appended to the list, so one run reuses one instance per
 * LID. The export overloads (DAL to exchange) use the same list-first lookup without a session.
 * Plain fields move by name through ReflectProperies, while enums and nested objects are mapped by
 * hand afterwards. The ExportInfo overload builds the message envelope and stamps it with the
 * latest modification time of each named dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.Types;
using log4net;
using NHibernate;
using SOLDEVO.Briefcase.Common.DAL;
using DAL = SOLDEVO.Briefcase.Common.DAL;

namespace SOLDEVO.Briefcase.WF.DeloExport
{
  // Types.X - классы выгрузки (DeloExport), в которые и из которых переводятся классы DAL
  using Types = SOLDEVO.Briefcase.WF.DeloExport;

  /// <summary>
  /// Keeps no state apart from the logger. All cross-call state lives in the lists the callers pass
  /// in, so those lists must be the same instances for a whole run if lookups are to hit.
  /// </summary>
  public static class ExportConverter
  {
    /// <summary>
    /// Used only for debug traces of the document and contact import steps.
    /// </summary>
    private static readonly ILog Logger = LogManager.GetLogger(typeof(ExportConverter));

    /// <summary>
    /// Returns true for exactly nine types, each resolved by name through Type.GetType: string,
    /// int, float, bool and DateTime, plus the nullable forms of int, float, DateTime and bool.
    /// Anything else makes ReflectProperies skip the property, including enums, long, double,
    /// decimal, collections and nested objects. That is why every converter maps enums and
    /// references itself. For example, a property of type int? is copied, but one of type long? is
    /// not.
    /// </summary>
    public static bool IsSimpleType(Type type)
    {
      return  
        type == Type.GetType("System.String") ||
        type == Type.GetType("System.Int32") ||
        type == Type.GetType("System.Single") ||
        type == Type.GetType("System.Boolean") ||
        type == Type.GetType("System.DateTime") ||
        type == Type.GetType("System.Nullable`1[System.Int32]") || 
        type == Type.GetType("System.Nullable`1[System.Single]") || 
        type == Type.GetType("System.Nullable`1[System.DateTime]") || 
        type == Type.GetType("System.Nullable`1[System.Boolean]");
    }

    /// <summary>
    /// Copies every readable, non-indexed public instance property of first whose type passes
    /// IsSimpleType onto the writable property with the same name on second, so the two objects
    /// need no common type. A property that is missing or read-only on the target is skipped
    /// silently. The target property's type is not compared, so a same-named target property must
    /// accept the source value or SetValue throws.
    /// </summary>
    private static void ReflectProperies(object first, object second)
    {
      // A null on either side makes the call a no-op, so callers can pass optional sub-objects
      // without checking them first.
      if (first == null || second == null)
        return;
      
      Type ft = first.GetType();
      Type st = second.GetType();
        
      foreach (PropertyInfo fp in ft.GetProperties()) 
      {
        // Indexers are excluded because GetValue with a null index list throws for them.
        if (fp.CanRead && fp.GetIndexParameters().Length == 0 && IsSimpleType(fp.PropertyType)) 
        {
          // The target property is found by name alone, so the source and target classes only need
          // to agree on spelling.
          PropertyInfo sp = st.GetProperty(fp.Name);
          if (sp != null && sp.CanWrite) 
          {
            object value = fp.GetValue(first, null);
            sp.SetValue(second, value, null);
          }
        }
      }
    }

    /// <summary>
    /// Builds a new DAL folder on each call and never consults the session. LID is taken from the
    /// exchange Id by hand because the names differ and ReflectProperies cannot match them.
    /// FolderType is an enum and is mapped by member name. A value outside the three cases leaves
    /// the new folder's default FolderType.
    /// </summary>
    public static DAL.Folder Convert(this UserFolder userFolder)
    {
      DAL.Folder folder = new DAL.Folder();
      ReflectProperies(userFolder, folder);
      folder.LID = userFolder.Id;
      switch (userFolder.FolderType)
      {
        case FolderType.Forwards:
          folder.FolderType = SOLDEVO.Briefcase.Common.DAL.FolderType.Forwards;
          break;
        case FolderType.Incoming:
          folder.FolderType = SOLDEVO.Briefcase.Common.DAL.FolderType.Incoming;
          break;
        case FolderType.Outgoing:
          folder.FolderType = SOLDEVO.Briefcase.Common.DAL.FolderType.Outgoing;
          break;
      }
      return folder;
    }

    /// <summary>
    /// Imports one exchange document into the session and returns null for null input. Each list
    /// argument caches entities already resolved by LID; the method reads the lists and appends to
    /// them, so later documents in the same run share those instances. Scalars, enums and direct
    /// references (group, access, control, rubrics, authors, writers, addressees, additional fields
    /// and folders) are written onto the document itself. Files, visas, approvals, links and tasks
    /// are converted into their own lists instead, and point back to the document through their
    /// Document property.
    /// </summary>
    public static DAL.Document Convert(this Types.Document docData,
      List<DAL.Access> access,
      List<DAL.BCGroup> bcGroup,
      List<DAL.BCRubric> rubrics,
      List<DAL.Contact> contacts, 
      List<DAL.Folder> folders, 
      List<DAL.Organization> organizations, 
      List<DAL.ContactDepartment> departments, 
      List<DAL.OfficialPerson> officialPersons, 
      List<DAL.PrivatePerson> persons, 
      List<DAL.Region> regions, 
      List<DAL.DeloFile> files, 
      List<DAL.EDS> edss,
      List<DAL.Visa> visas,
      List<DAL.Approval> approvals,
      List<DAL.Link> links,
      List<DAL.LinkType> linkTypes,
      List<DAL.Task> tasks,
      List<DAL.ExecutionStatus> executionStatuses,
      List<DAL.Category> categories,
      ISession session)
    {
      if (docData == null)
        return null;

      // The document is loaded by LID so that re-importing the same document updates it.
      // Collections such as Rubric, Writer, Addressee, AdditionalField and Folder are cleared
      // below when incoming data is present, so a loaded document's entries are replaced by the new ones.
      DAL.Document document = session.Get<DAL.Document>(docData.LID);
      if (document == null)
        document = new DAL.Document();
      // Copies simple fields onto both new and loaded documents, so incoming values overwrite
      // stored ones. An incoming null string or nullable value replaces the stored value as well.
      ReflectProperies(docData, document);
      Logger.Debug("Doc. ID: " + document.LID);
      // docData.Type already has the DAL enum type, and only these three members are assigned. Any
      // other value keeps what the document already had, which for a new document is the enum
      // default.
      switch (docData.Type)
      {
        case DAL.DocumentType.Created:
          document.Type = SOLDEVO.Briefcase.Common.DAL.DocumentType.Created;
          break;
        case DAL.DocumentType.Incoming:
          document.Type = SOLDEVO.Briefcase.Common.DAL.DocumentType.Incoming;
          break;
        case DAL.DocumentType.Project:
          document.Type = SOLDEVO.Briefcase.Common.DAL.DocumentType.Project;
          break;
      }

      // When the incoming status is null, the stored status stays as it was rather than being
      // cleared.
      if (docData.Status != null)
        switch (docData.Status)
        {
          case Status.AtRegistration1:
            document.Status = DAL.Status.AtRegistration1;
            break;
          case Status.AtRegistration2:
            document.Status = DAL.Status.AtRegistration2;
            break;
          case Status.AtSight:
            document.Status = DAL.Status.AtSight;
            break;
          case Status.AtSignature:
            document.Status = DAL.Status.AtSignature;
            break;
          case Status.Created:
            document.Status = DAL.Status.Created;
            break;
          case Status.Initialed:
            document.Status = DAL.Status.Initialed;
            break;
          case Status.NotSigned:
            document.Status = DAL.Status.NotSigned;
            break;
          case Status.Registered:
            document.Status = DAL.Status.Registered;
            break;
          case Status.Signed:
            document.Status = DAL.Status.Signed;
            break;
        }

      // A fresh RegistrationInfo replaces the stored one. When the incoming info is null, the
      // stored info is kept.
      if (docData.RegistrationInfo != null)
        document.RegistrationInfo = new DAL.RegistrationInfo { Date = docData.RegistrationInfo.Date, Number = docData.RegistrationInfo.Number };

      // The group is resolved from the bcGroup list first, then from the session by LID, and last
      // as a new entity. Properties are copied and the entity saved only when it was not found in
      // the list. A group already in the list therefore keeps the values it was first given. A
      // group with a null or empty LID is ignored, and the document keeps its previous group.
      if (docData.Group != null && !string.IsNullOrEmpty(docData.Group.LID))
      {
        var group = bcGroup.FirstOrDefault(g => g.LID == docData.Group.LID);
        if (group == null)
        {
          group = session.Get<DAL.BCGroup>(docData.Group.LID);
          if (group == null)
            group = new DAL.BCGroup();
          ReflectProperies(docData.Group, group);
          session.SaveOrUpdate(group);
        }
        document.BCGroup = group;
      }

      // Access follows the same order as the group: the shared list, then the session by LID, then
      // a new entity.
      if (docData.Access != null && !string.IsNullOrEmpty(docData.Access.LID))
      {
        var eAccess = access.FirstOrDefault(a => a.LID == docData.Access.LID);
        if (eAccess == null)
        {
          eAccess = session.Get<DAL.Access>(docData.Access.LID);
          if (eAccess == null)
            eAccess = new DAL.Access();
          ReflectProperies(docData.Access, eAccess);
          // Any exception thrown by SaveOrUpdate here is discarded, and the entry is still
          // assigned to the document below.
          try
          {
            session.SaveOrUpdate(eAccess);
          }
          catch
          {}
        }
        document.Access = eAccess;
      }

      // Maps the Delo API kind to the DAL kind by member name. Unlisted values leave docKind as it
      // was.
      switch (docData.docKind)
      {
        case Briraria.Delo96.Api.Entities.KIND_DOC.KDT_INCOME: document.docKind = DAL.KIND_DOC.KDT_INCOME; break;
        case Briraria.Delo96.Api.Entities.KIND_DOC.KDT_OUTCOME: document.docKind = DAL.KIND_DOC.KDT_OUTCOME; break;
        case Briraria.Delo96.Api.Entities.KIND_DOC.KDT_PROJECT: document.docKind = DAL.KIND_DOC.KDT_PROJECT; break;
        case Briraria.Delo96.Api.Entities.KIND_DOC.OBJ_INCOME: document.docKind = DAL.KIND_DOC.OBJ_INCOME; break;
        case Briraria.Delo96.Api.Entities.KIND_DOC.OBJ_OUTCOME: document.docKind = DAL.KIND_DOC.OBJ_OUTCOME; break;
      }

      // A new Control replaces any stored one on every import, so control data is never merged.
      // Its contact comes from the contacts list when present; otherwise the contact overload
      // builds it, and it is then saved and appended here.
      if (docData.Control != null)
      {
        DAL.Control control = new DAL.Control();
        ReflectProperies(docData.Control, control);
        if (docData.Control.Contact != null)
        {
          var contact = contacts.FirstOrDefault(a => a.LID == docData.Control.Contact.LID);
          if (contact == null)
          {
            contact = Convert(docData.Control.Contact, null, contacts, organizations, departments, officialPersons, persons, regions, session);
            session.SaveOrUpdate(contact);
            contacts.Add(contact);
          }
          control.Contact = contact;
        }
        document.Control = control;
      }

      // The rubric collection is emptied only when an incoming list exists. A null Rubric leaves
      // the stored rubrics in place, while an empty list removes them all.
      if (docData.Rubric != null)
        document.Rubric.Clear();
      if (docData.Rubric != null)
        foreach (Types.Rubric rubricData in docData.Rubric.Where(r => !string.IsNullOrEmpty(r.LID)))
        {
          // A rubric resolved here is appended to the rubrics list, so a later document naming the
          // same LID gets the same instance without another session Get.
          var rubric = rubrics.FirstOrDefault(r => r.LID == rubricData.LID);
          if (rubric == null)
          {
            rubric = session.Get<DAL.BCRubric>(rubricData.LID);
            if (rubric == null)
              rubric = new DAL.BCRubric();
            ReflectProperies(rubricData, rubric);
            session.SaveOrUpdate(rubric);
            rubrics.Add(rubric);
          }
          document.Rubric.Add(rubric);
        }

      // Authors are merged by position instead of being cleared. The counter j advances only for
      // incoming authors that have a contact. A stored author beyond the incoming count stays on
      // the document.
      if (docData.Author != null)
      {
        var j = 0;
        foreach (var authorData in docData.Author)
        {
          if (authorData.Contact != null)
          {
            var contact = contacts.FirstOrDefault(a => a.LID == authorData.Contact.LID);
            if (contact == null)
            {
              contact = Convert(authorData.Contact, authorData.RegistrationInfo, contacts, organizations, departments, officialPersons, persons, regions, session);
              session.SaveOrUpdate(contact);
              contacts.Add(contact);
            }
            
            // Example: the document holds two authors and the incoming list is A, an entry with no
            // contact, B, C. A and B reuse stored authors 0 and 1, C is created with its contact
            // and appended, and the entry with no contact is skipped. A reused author receives
            // only the new RegistrationInfo, when one is given.
            var author = j < document.Author.Count ? document.Author[j] : new DAL.DocumentAuthor { Contact = contact };
            if (authorData.RegistrationInfo != null)
              author.RegistrationInfo = new DAL.RegistrationInfo { Date = authorData.RegistrationInfo.Date, Number = authorData.RegistrationInfo.Number };
            
            if (j >= document.Author.Count)
              document.Author.Add(author);
            j++;
          }
        }
      }

      // Writers are replaced wholesale: the collection is cleared whenever the incoming list is
      // non-null. Each entry with a contact is then resolved through the contacts cache and
      // appended, and entries without a contact are skipped.
      if (docData.Writer != null)
        document.Writer.Clear();
      if (docData.Writer != null)
        foreach (var writerData in docData.Writer)
        {
          if (writerData.Contact != null)
          {
            var contact = contacts.FirstOrDefault(a => a.LID == writerData.Contact.LID);
            if (contact == null)
            {
              contact = Convert(writerData.Contact, null, contacts, organizations, departments, officialPersons, persons, regions, session);
              session.SaveOrUpdate(contact);
              contacts.Add(contact);
            }
            document.Writer.Add(contact);
          }
        }

      // Addressees follow the same clear-and-refill rule as writers, with contacts resolved
      // through the same cache.
      if (docData.Addressee != null)
        document.Addressee.Clear();
      if (docData.Addressee != null)
        foreach (var addresseeData in docData.Addressee)
        {
          if (addresseeData.Contact != null)
          {
            var contact = contacts.FirstOrDefault(a => a.LID == addresseeData.Contact.LID);
            if (contact == null)
            {
              contact = Convert(addresseeData.Contact, null, contacts, organizations, departments, officialPersons, persons, regions, session);
              session.SaveOrUpdate(contact);
              contacts.Add(contact);
            }
            document.Addressee.Add(contact);
          }
        }

      // Additional fields have no identity here. Each import clears them and creates fresh DAL
      // objects from the incoming values.
      if (docData.AdditionalField != null)
        document.AdditionalField.Clear();
      if (docData.AdditionalField != null)
        foreach (var additionalFieldData in docData.AdditionalField)
        {
          DAL.AdditionalField additionalField = new DAL.AdditionalField();
          ReflectProperies(additionalFieldData, additionalField);
          document.AdditionalField.Add(additionalField);
        }

      // Folders are matched on LID against the incoming Id. A folder missing from the list is
      // built by the folder overload, which does not look in the session, and is then appended and
      // saved.
      if (docData.folders != null)
        document.Folder.Clear();
      if (docData.folders != null)
        foreach (var folderData in docData.folders)
        {
          var folder = folders.FirstOrDefault(f => f.LID == folderData.Id);
          if (folder == null)
          {
            folder = Convert(folderData);
            folders.Add(folder);
            session.SaveOrUpdate(folder);
          }
          document.Folder.Add(folder);
        }

      // Files with an empty LID are skipped. New files go only into the files list and are linked
      // to the document through their Document property. A file already in the list is left
      // untouched, including its owner references.
      if (docData.File != null)
        foreach (var fileData in docData.File.Where(f => !string.IsNullOrEmpty(f.LID)))
        {
          var file = files.FirstOrDefault(f => f.LID == fileData.LID);
          if (file == null)
          {
            file = Convert(fileData, document, null, null, null, edss, session);
            files.Add(file);
          }
        }

      // Visas, approvals, links and tasks follow the same pattern as files. Entries with an empty
      // LID are filtered out, entries already in their list are skipped, and all others are
      // converted with a back-reference to this document and appended.
      if (docData.Visa != null)
        foreach (var visaData in docData.Visa.Where(v => !string.IsNullOrEmpty(v.LID)))
        {
          var visa = visas.FirstOrDefault(f => f.LID == visaData.LID);
          if (visa == null)
          {
            visa = Convert(visaData, document, contacts, organizations, departments, officialPersons, persons, regions, session);
            visas.Add(visa);
          }
        }

      if (docData.Approval != null)
        foreach (var approvalData in docData.Approval.Where(a => !string.IsNullOrEmpty(a.LID)))
        {
          var approval = approvals.FirstOrDefault(f => f.LID == approvalData.LID);
          if (approval == null)
          {
            approval = Convert(approvalData, document, contacts, organizations, departments, officialPersons, persons, regions, files, edss, session);
            approvals.Add(approval);
          }
        }

      if (docData.Link != null)
        foreach (var linkData in docData.Link.Where(l => !string.IsNullOrEmpty(l.LID)))
        {
          var link = links.FirstOrDefault(l => l.LID == linkData.LID);
          if (link == null)
          {
            link = Convert(linkData, document, linkTypes, session);
            links.Add(link);
          }
        }

      // Both TaskList and its Task list may be null; either one being null skips task import.
      if (docData.TaskList != null)
        if (docData.TaskList.Task != null)
          foreach (var taskData in docData.TaskList.Task.Where(t => !string.IsNullOrEmpty(t.LID)))
          {
            var task = tasks.FirstOrDefault(t => t.LID == taskData.LID);
            if (task == null)
            {
              task = Convert(taskData, document, contacts, organizations, departments, officialPersons, persons, regions, executionStatuses, categories, files, edss, session);
              tasks.Add(task);
            }
          }
      return document;
    }

    /// <summary>
    /// Loads the task by LID or creates it, copies simple fields and links it to the document. The
    /// author, control contact, category, executors and their statuses are resolved through the
    /// shared lists as in the document import. Executor files are converted with both the task and
    /// the executor as owners; the task's own files get only the task. task.AdditionalField,
    /// task.Executor, task.File and each executor's File list are iterated without null checks and
    /// must be non-null. When Author is set, its Contact must be set too.
    /// </summary>
    public static DAL.Task Convert(this Types.Task task,
      DAL.Document document,
      List<DAL.Contact> contacts, 
      List<DAL.Organization> organizations, 
      List<DAL.ContactDepartment> departments, 
      List<DAL.OfficialPerson> officialPersons, 
      List<DAL.PrivatePerson> persons, 
      List<DAL.Region> regions, 
      List<DAL.ExecutionStatus> executionStatuses,
      List<DAL.Category> categories,
      List<DAL.DeloFile> files,
      List<DAL.EDS> edss,
      ISession session)
    {
      DAL.Task t = session.Get<DAL.Task>(task.LID);
      if (t == null)
        t = new DAL.Task();
      
      ReflectProperies(task, t);
      
      t.Document = document;
      if (task.Author != null)
      {
        DAL.Contact contact = contacts.FirstOrDefault(c => c.LID == task.Author.Contact.LID);
        if (contact == null)
        {
          contact = Convert(task.Author.Contact, null, contacts, organizations, departments, officialPersons, persons, regions, session);
          session.SaveOrUpdate(contact);
          contacts.Add(contact);
        }
        // The ResolutionAuthor is rebuilt on every import from the resolved contact and the sign
        // date.
        DAL.ResolutionAuthor author = new DAL.ResolutionAuthor();
        author.Contact = contact;
        author.SignDate = task.Author.SignDate;
        t.Author = author;
      }

      // Control is handled as in the document import: a new Control each time, with its contact
      // taken from the cache or built and saved.
      if (task.Control != null)
      {
        DAL.Control control = new DAL.Control();
        ReflectProperies(task.Control, control);
        if (task.Control.Contact != null)
        {
          DAL.Contact contact = contacts.FirstOrDefault(a => a.LID == task.Control.Contact.LID);
          if (contact == null)
          {
            contact = Convert(task.Control.Contact, null, contacts, organizations, departments, officialPersons, persons, regions, session);
            session.SaveOrUpdate(contact);
            contacts.Add(contact);
          }
          control.Contact = contact;
        }
        t.Control = control;
      }

      // A category is resolved from the list, then the session, then as a new entity; it is saved
      // and appended only when it was not already cached.
      if (task.Category != null && !string.IsNullOrEmpty(task.Category.LID))
      {
        DAL.Category category = categories.FirstOrDefault(c => c.LID == task.Category.LID);
        if (category == null)
        {
          category = session.Get<DAL.Category>(task.Category.LID);
          if (category == null)
            category = new DAL.Category();
          ReflectProperies(task.Category, category);
          session.SaveOrUpdate(category);
          categories.Add(category);
        }
        t.Category = category;
      }

      foreach (Types.AdditionalField additionalFieldData in task.AdditionalField)
      {
        DAL.AdditionalField additionalField = new DAL.AdditionalField();
        ReflectProperies(additionalFieldData, additionalField);
        t.AdditionalField.Add(additionalField);
      }

      // Executors with an empty LID are skipped. Each remaining executor is loaded by LID or
      // created, so re-importing a task reuses stored executor rows.
      foreach (Types.Executor executorData in task.Executor.Where(e => !string.IsNullOrEmpty(e.LID)))
      {
        DAL.Executor executor = session.Get<DAL.Executor>(executorData.LID);
        if (executor == null)
          executor = new DAL.Executor();
        
        ReflectProperies(executorData, executor);
        
        if (executorData.Contact != null)
        {
          DAL.Contact contact = contacts.FirstOrDefault(c => c.LID == executorData.Contact.LID);
          if (contact == null)
          {
            contact = Convert(executorData.Contact, null, contacts, organizations, departments, officialPersons, persons, regions, session);
            session.SaveOrUpdate(contact);
            contacts.Add(contact);
          }
          executor.Contact = contact;
        }

        // An execution status is resolved and cached like a category. A status that is already
        // cached keeps the values it was first given.
        if (executorData.Status != null)
        {
          DAL.ExecutionStatus status = executionStatuses.FirstOrDefault(s => s.LID == executorData.Status.LID);
          if (status == null)
          {
            status = session.Get<DAL.ExecutionStatus>(executorData.Status.LID);
            if (status == null)
              status = new DAL.ExecutionStatus();
            ReflectProperies(executorData.Status, status);
            session.SaveOrUpdate(status);
            executionStatuses.Add(status);
          }
          executor.Status = status;
        }

        // Only files not yet in the list are given this task and executor as owners; files already
        // in the list keep their earlier owners.
        foreach (Types.DeloFile deloFile in executorData.File.Where(f => !string.IsNullOrEmpty(f.LID)))
        {
          DAL.DeloFile file = files.FirstOrDefault(f => f.LID == deloFile.LID);
          if (file == null)
          {
            file = Convert(deloFile, document, null, t, executor, edss, session);
            files.Add(file);
          }
        }
        t.Executor.Add(executor);
      }

      // Maps only the Point and Resolution members; any other value leaves the task's Type
      // unchanged.
      switch (task.Type)
      {
        case TaskType.Point:
          t.Type = DAL.TaskType.Point;
          break;
        case TaskType.Resolution:
          t.Type = DAL.TaskType.Resolution;
          break;
      }
      
      // Task-level files are converted after the executors. A file listed under both an executor
      // and the task is therefore owned by the executor, and this pass finds it in files and
      // leaves it alone.
      foreach (Types.DeloFile deloFile in task.File.Where(f => !string.IsNullOrEmpty(f.LID)))
      {
        DAL.DeloFile file = files.FirstOrDefault(f => f.LID == deloFile.LID);
        if (file == null)
        {
          file = Convert(deloFile, document, null, t, null, edss, session);
          files.Add(file);
        }
      }

      return t;
    }

    /// <summary>
    /// Loads or creates the approval by LID, copies simple fields, links it to the document,
    /// resolves its contact and maps Kind. It then converts the approval's files with the approval
    /// as their owner. approval.File must be non-null, and files already in the list keep their
    /// earlier owners.
    /// </summary>
    public static DAL.Approval Convert(this Types.Approval approval,
      DAL.Document document,
      List<DAL.Contact> contacts, 
      List<DAL.Organization> organizations, 
      List<DAL.ContactDepartment> departments, 
      List<DAL.OfficialPerson> officialPersons, 
      List<DAL.PrivatePerson> persons, 
      List<DAL.Region> regions, 
      List<DAL.DeloFile> files,
      List<DAL.EDS> edss,
      ISession session)
    {
      DAL.Approval t = session.Get<DAL.Approval>(approval.LID);
      if (t == null)
        t = new DAL.Approval();
      ReflectProperies(approval, t);

      t.Document = document;

      if (approval.Contact != null)
      {
        DAL.Contact contact = contacts.FirstOrDefault(c => c.LID == approval.Contact.LID);
        // On this path the contact is not saved or cached here; the Approval mapping's save-update
        // cascade persists it with the approval.
        if (contact == null)
          contact = Convert(approval.Contact, null, contacts, organizations, departments, officialPersons, persons, regions, session);
        t.Contact = contact;
      }

      // Only Sign and Visa are mapped; other values keep the loaded or default Kind.
      switch (approval.Kind)
      {
        case ApprovalKind.Sign:
          t.Kind = DAL.ApprovalKind.Sign;
          break;
        case ApprovalKind.Visa:
          t.Kind = DAL.ApprovalKind.Visa;
          break;
      }

      // Files with an empty LID are skipped. Each new file is built with this approval as owner
      // and no task or executor.
      foreach (Types.DeloFile deloFile in approval.File.Where(f => !string.IsNullOrEmpty(f.LID)))
      {
        DAL.DeloFile file = files.FirstOrDefault(f => f.LID == deloFile.LID);
        if (file == null)
        {
          file = Convert(deloFile, document, t, null, null, edss, session);
          files.Add(file);
        }
      }

      return t;
    }

    /// <summary>
    /// Loads or creates the visa by LID, copies simple fields and links it to the document. The
    /// contact is resolved through the shared list; a contact built here is saved and appended.
    /// </summary>
    public static DAL.Visa Convert(this Types.Visa visa,
      DAL.Document document,
      List<DAL.Contact> contacts, 
      List<DAL.Organization> organizations, 
      List<DAL.ContactDepartment> departments, 
      List<DAL.OfficialPerson> officialPersons, 
      List<DAL.PrivatePerson> persons, 
      List<DAL.Region> regions, 
      ISession session)
    {
      DAL.Visa t = session.Get<DAL.Visa>(visa.LID);
      if (t == null)
        t = new DAL.Visa();
      ReflectProperies(visa, t);

      t.Document = document;

      if (visa.Contact != null)
      {
        DAL.Contact contact = contacts.FirstOrDefault(c => c.LID == visa.Contact.LID);
        if (contact == null)
        {
          contact = Convert(visa.Contact, null, contacts, organizations, departments, officialPersons, persons, regions, session);
          session.SaveOrUpdate(contact);
          contacts.Add(contact);
        }
        t.Contact = contact;
      }
      
      return t;
    }

    /// <summary>
    /// Loads or creates the link by LID and links it to the document. A link type missing from
    /// linkTypes is created fresh without a session lookup, then appended and saved. A link type
    /// with a null or empty LID is not assigned.
    /// </summary>
    public static DAL.Link Convert(this Types.Link link,
      DAL.Document document,
      List<DAL.LinkType> linkTypes, 
      ISession session)
    {
      DAL.Link t = session.Get<DAL.Link>(link.LID);
      if (t == null)
        t = new DAL.Link();
      ReflectProperies(link, t);

      t.Document = document;

      if (link.LinkType != null && !string.IsNullOrEmpty(link.LinkType.LID))
      {
        SOLDEVO.Briefcase.Common.DAL.LinkType linkType = linkTypes.FirstOrDefault(l => l.LID == link.LinkType.LID);
        if (linkType == null)
        {
          linkType = new SOLDEVO.Briefcase.Common.DAL.LinkType();
          ReflectProperies(link.LinkType, linkType);
          linkTypes.Add(linkType);
          session.SaveOrUpdate(linkType);
        }
        t.LinkType = linkType;
      }

      return t;
    }

    /// <summary>
    /// Loads or creates the file by LID, copies simple fields and overwrites all four owner
    /// references with the arguments, so passing null clears that owner. Each signature with a
    /// non-empty LID is loaded or created, filled, mapped for KindID, pointed at the file and
    /// appended to edss. A null EDS list yields no signatures, and this method does not save the
    /// file or its signatures.
    /// </summary>
    public static DAL.DeloFile Convert(this Types.DeloFile deloFile, 
      DAL.Document document,
      DAL.Approval approval,
      DAL.Task task,
      DAL.Executor executor,
      List<DAL.EDS> edss,
      ISession session)
    {
      DAL.DeloFile file = session.Get<DAL.DeloFile>(deloFile.LID);
      if (file == null)
        file = new DAL.DeloFile();
      ReflectProperies(deloFile, file);

      file.Document = document;
      file.Approval = approval;
      file.Task = task;
      file.Executor = executor;

      if (deloFile.EDS != null)
      {
        foreach (Types.EDS eds in deloFile.EDS.Where(e => !string.IsNullOrEmpty(e.LID)))
        {
          DAL.EDS nEDS = session.Get<DAL.EDS>(eds.LID);
          if (nEDS == null)
            nEDS = new DAL.EDS();

          ReflectProperies(eds, nEDS);
          // Maps the six signature kinds by member name; any other value keeps the loaded or
          // default KindID.
          switch (eds.KindID)
          {
            case EDSKind.Acquaint:
              nEDS.KindID = SOLDEVO.Briefcase.Common.DAL.EDSKind.Acquaint;
              break;
            case EDSKind.Approve:
              nEDS.KindID = SOLDEVO.Briefcase.Common.DAL.EDSKind.Approve;
              break;
            case EDSKind.Author:
              nEDS.KindID = SOLDEVO.Briefcase.Common.DAL.EDSKind.Author;
              break;
            case EDSKind.Confirm:
              nEDS.KindID = SOLDEVO.Briefcase.Common.DAL.EDSKind.Confirm;
              break;
            case EDSKind.Identity:
              nEDS.KindID = SOLDEVO.Briefcase.Common.DAL.EDSKind.Identity;
              break;
            case EDSKind.Undefined:
              nEDS.KindID = SOLDEVO.Briefcase.Common.DAL.EDSKind.Undefined;
              break;
          }
          nEDS.DeloFile = file;
          
          edss.Add(nEDS);
        }
      }
      return file;
    }

    /// <summary>
    /// Returns the instance already in contacts when its LID is there, without copying any incoming
    /// values. Otherwise it loads or creates the contact, fills it and its related entities, and
    /// appends it to contacts. Organization, department, official person, person and region follow
    /// the list, session, new order and are saved as they are created. The contact itself is not
    /// saved in this method; its callers save it after the call. A null input returns null.
    /// </summary>
    public static DAL.Contact Convert(this Types.Contact contactData, 
      Types.RegistrationInfo regInfo,
      List<DAL.Contact> contacts, 
      List<DAL.Organization> organizations, 
      List<DAL.ContactDepartment> departments, 
      List<DAL.OfficialPerson> officialPersons, 
      List<DAL.PrivatePerson> persons, 
      List<DAL.Region> regions,
      ISession session)
    {
      if (contactData == null)
        return null;
      
      var c = contacts.FirstOrDefault(a => a.LID == contactData.LID);
      // Logs null on the path where the contact was not yet cached.
      Logger.Debug("Contact: " + c);
      if (c == null)
      {
        c = session.Get<DAL.Contact>(contactData.LID);
        if (c == null)
          c = new DAL.Contact();
        ReflectProperies(contactData, c);

        Logger.Debug("Organization");
        // This check tests only for a null LID, so an organization with an empty LID is still
        // resolved, unlike the department and person checks below.
        if (contactData.Organization != null && contactData.Organization.LID != null)
        {
          DAL.Organization organization = organizations.FirstOrDefault(o => o.LID == contactData.Organization.LID);
          if (organization == null)
          {
            organization = session.Get<DAL.Organization>(contactData.Organization.LID);
            if (organization == null)
              organization = new DAL.Organization();
            ReflectProperies(contactData.Organization, organization);
            session.SaveOrUpdate(organization);
            organizations.Add(organization);
          }
          c.Organization = organization;
        }

        Logger.Debug("Department");
        if (contactData.Department != null && !string.IsNullOrEmpty(contactData.Department.LID))
        {
          DAL.ContactDepartment department = departments.FirstOrDefault(o => o.LID == contactData.Department.LID);
          if (department == null)
          {
            department = session.Get<DAL.ContactDepartment>(contactData.Department.LID);
            if (department == null)
              department = new DAL.ContactDepartment();
            ReflectProperies(contactData.Department, department);
            session.SaveOrUpdate(department);
            departments.Add(department);
          }
          c.Department = department;
        }

        Logger.Debug("Official person");
        if (contactData.OfficialPerson != null && !string.IsNullOrEmpty(contactData.OfficialPerson.LID))
        {
          // Null entries in the officialPersons list are skipped during the lookup.
          DAL.OfficialPerson officialPerson = officialPersons.FirstOrDefault(o => o != null && o.LID == contactData.OfficialPerson.LID);
          
          if (officialPerson == null)
          {
            officialPerson = session.Get<DAL.OfficialPerson>(contactData.OfficialPerson.LID);
            if (officialPerson == null)
            {
              officialPerson = new DAL.OfficialPerson();
            }
            ReflectProperies(contactData.OfficialPerson, officialPerson);
            session.SaveOrUpdate(officialPerson);
            officialPersons.Add(officialPerson);
          }
          c.OfficialPerson = officialPerson;
        }

        Logger.Debug("Person");
        if (contactData.Person != null && !string.IsNullOrEmpty(contactData.Person.LID))
        {
          DAL.PrivatePerson person = persons.FirstOrDefault(o => o.LID == contactData.Person.LID);
          if (person == null)
          {
            person = session.Get<DAL.PrivatePerson>(contactData.Person.LID);
            if (person == null)
              person = new DAL.PrivatePerson();
            ReflectProperies(contactData.Person, person);
            session.SaveOrUpdate(person);
            persons.Add(person);
          }
          c.Person = person;
        }

        Logger.Debug("Address");
        // A loaded contact may have a null Address collection, so one is created before the merge.
        if (c.Address == null)
          c.Address = new List<DAL.Address>();
        // Addresses are merged by position. With two stored and three incoming, the first two are
        // overwritten in place and the third is appended. With two stored and one incoming, only
        // the first is overwritten and the second stays.
        if (contactData.Address != null)
        {
          var j = 0;
          foreach (Types.Address addressData in contactData.Address)
          {
            DAL.Address address = j < c.Address.Count ? c.Address[j] : new DAL.Address();
            ReflectProperies(addressData, address);
            // The region is resolved from the regions list, then the session, then as a new
            // entity, and is saved and appended when newly resolved.
            if (addressData.Region != null && !string.IsNullOrEmpty(addressData.Region.LID))
            {
              DAL.Region region = regions.FirstOrDefault(r => r.LID == addressData.Region.LID);
              if (region == null)
              {
                region = session.Get<DAL.Region>(addressData.Region.LID);
                if (region == null)
                  region = new DAL.Region();
                ReflectProperies(addressData.Region, region);
                session.SaveOrUpdate(region);
                regions.Add(region);
              }
              address.Region = region;
            }
            if (j >= c.Address.Count)
              c.Address.Add(address);
            j++;
          }
        }

        Logger.Debug("Econtact");
        if (c.Address == null)
          c.Address = new List<DAL.Address>();
        // The addresses just filled from contactData.Address are kept as they are; the econtact
        // loop below does not touch c.Address.
        if (c.Econtact == null)
          c.Econtact = new List<DAL.Econtact>();
        // Econtacts use the same positional merge as addresses: stored entries are overwritten in
        // order and extra incoming ones are appended.
        if (contactData.Econtact != null)
        {
          var j = 0;
          foreach (Types.Econtact econtactData in contactData.Econtact)
          {
            DAL.Econtact t = j < c.Econtact.Count ? c.Econtact[j] : new DAL.Econtact();
            ReflectProperies(econtactData, t);
            if (j >= c.Econtact.Count)
              c.Econtact.Add(t);
            j++;
          }
        }

        Logger.Debug("Reginfo");
        // Only the author path passes registration info; every other caller passes null, and the
        // contact's stored value is then kept.
        if (regInfo != null)
          c.RegistrationInfo = new DAL.RegistrationInfo { Date = regInfo.Date, Number = regInfo.Number };

        Logger.Debug("Adding to list");
        // Appending here means a repeat call for the same LID within the run returns this instance
        // from the first lookup.
        contacts.Add(c);
      }
      return c;
    }

    #region Export conversion methods

    /// <summary>
    /// Builds the export envelope for a parcel. For each of five dictionary names, it finds the
    /// latest item Modified time across every dictionary with that name, and for users the latest
    /// Changed time, then writes these into the header. A name with no dictionaries, or only empty
    /// ones, leaves its header value null.
    /// </summary>
    public static ExportInfo Convert(this Message message, Parcel parcel, Chief chief, Dictionaries dictionaries, List<UserFolder> folders, List<RegisteredUser> registeredUsers)
    {
      DateTime? departmentListMax = null;
      DateTime? sTTextListMax = null;
      DateTime? visaTypeMax = null;
      DateTime? resolutionCategoryMax = null;
      DateTime? statusReplyMax = null;
      DateTime? usersMax = null;
      
      if (dictionaries != null)
      {
        // Example: two DEPARTMENT_LIST entries whose items peak at times A and B give B when B is
        // later. An entry with no items is skipped because Max on an empty list throws.
        foreach (var d in dictionaries.Where(d => d.Name == "DEPARTMENT_LIST").Select(d => d.Item))
        {
          List<DateTime> maxdates = d.Select(i => i.Modified).ToList();
          if (maxdates.Count > 0)
          {
            DateTime max = maxdates.Max();
            if (departmentListMax == null || max > departmentListMax)
              departmentListMax = max;
          }
        }
        foreach (var d in dictionaries.Where(d => d.Name == "STTEXT_LIST").Select(d => d.Item))
        {
          List<DateTime> maxdates = d.Select(i => i.Modified).ToList();
          if (maxdates.Count > 0)
          {
            DateTime max = maxdates.Max();
            if (sTTextListMax == null || max > sTTextListMax)
              sTTextListMax = max;
          }
        }
        foreach (var d in dictionaries.Where(d => d.Name == "VISA_TYPE").Select(d => d.Item))
        {
          List<DateTime> maxdates = d.Select(i => i.Modified).ToList();
          if (maxdates.Count > 0)
          {
            DateTime max = maxdates.Max();
            if (visaTypeMax == null || max > visaTypeMax)
              visaTypeMax = max;
          }
        }
        foreach (var d in dictionaries.Where(d => d.Name == "RESOLUTION_CATEGORY").Select(d => d.Item))
        {
          List<DateTime> maxdates = d.Select(i => i.Modified).ToList();
          if (maxdates.Count > 0)
          {
            DateTime max = maxdates.Max();
            if (resolutionCategoryMax == null || max > resolutionCategoryMax)
              resolutionCategoryMax = max;
          }
        }
        foreach (var d in dictionaries.Where(d => d.Name == "STATUS_REPLY").Select(d => d.Item))
        {
          List<DateTime> maxdates = d.Select(i => i.Modified).ToList();
          if (maxdates.Count > 0)
          {
            DateTime max = maxdates.Max();
            if (statusReplyMax == null || max > statusReplyMax)
              statusReplyMax = max;
          }
        }
      
        // The users maximum is computed only inside the dictionaries check, so a null dictionaries
        // argument leaves USERS null even when users are present.
        if (registeredUsers != null && registeredUsers.Count > 0)
          usersMax = registeredUsers.Select(r => r.Changed).Max();
      }
      // Header is filled through a nested object initializer without new, which sets properties on
      // the Header instance that ExportInfo already holds, so that instance must exist. Time is
      // local time. parcel, parcel.NotifyItem and its Event must be non-null, and the nullable
      // ForController and ForResponsible flags become false when null.
      ExportInfo info =
        new ExportInfo
        {
          Header =
          {
            Time = DateTime.Now,
            Version = "1.0",
            DEPARTMENT_LIST = departmentListMax,
            STTEXT_LIST = sTTextListMax,
            RESOLUTION_CATEGORY = resolutionCategoryMax,
            STATUS_REPLY = statusReplyMax,
            VISA_TYPE = visaTypeMax,
            USERS = usersMax
          },
          Event = new WF.Types.Events.Event
                    {
                      EventType = parcel.NotifyItem.EventType,
                      IsnEntity = parcel.NotifyItem.Event.EntityIsn,
                      IsnSubEntity = parcel.NotifyItem.Event.SubEntityIsn,
                      Key = parcel.ParcelIdentifier.Key,
                      Finished = parcel.NotifyItem.Event.Finished,
                      Control = parcel.NotifyItem.Event.Control,
                      ForController = (parcel.NotifyItem.Event.ForController == true),
                      ForResponsible = (parcel.NotifyItem.Event.ForResponsible == true)
                    },
          Dictionaries = dictionaries,
          Folders = folders,
          Users = registeredUsers
        };
      return info;
    }

    /// <summary>
    /// Mirrors the folder import: simple fields by name, Id from LID, and FolderType mapped by
    /// member name, with a fresh exchange folder on each call.
    /// </summary>
    public static UserFolder Convert(this DAL.Folder userFolder)
    {
      UserFolder folder = new UserFolder();
      ReflectProperies(userFolder, folder);
      folder.Id = userFolder.LID;
      switch (userFolder.FolderType)
      {
        case SOLDEVO.Briefcase.Common.DAL.FolderType.Forwards:
          folder.FolderType = FolderType.Forwards;
          break;
        case SOLDEVO.Briefcase.Common.DAL.FolderType.Incoming:
          folder.FolderType = FolderType.Incoming;
          break;
        case SOLDEVO.Briefcase.Common.DAL.FolderType.Outgoing:
          folder.FolderType = FolderType.Outgoing;
          break;
      }
      return folder;
    }

    /// <summary>
    /// Builds an exchange document from a DAL document. The typed lists cache exchange objects by
    /// LID for the run. The dal lists hold every DAL file, visa, approval, link, task and signature
    /// of the run, and this document's items are picked out by reference comparison on their
    /// Document property. Visas, approvals, links and tasks are attached inside their own
    /// converters, so only items converted for the first time here get attached.
    /// </summary>
    public static Types.Document Convert(this DAL.Document document, 
      List<Rubric> rubrics, 
      List<Types.Contact> contacts, 
      List<UserFolder> folders, 
      List<Organization> organizations,
      List<ContactDepartment> departments,
      List<OfficialPerson> officialPersons,
      List<PrivatePerson> persons,
      List<Region> regions,
      List<DeloFile> files,
      List<Visa> visas,
      List<Approval> approvals,
      List<Link> links,
      List<LinkType> linkTypes,
      List<Task> tasks,
      List<ExecutionStatus> executionStatuses,
      List<Category> categories,
      List<DAL.DeloFile> dalfiles,
      List<DAL.Visa> dalvisas,
      List<DAL.Approval> dalApprovals,
      List<DAL.Link> dalLinks,
      List<DAL.Task> dalTasks,
      List<DAL.EDS> dalEdss)
    {
      Document doc = new Document();
      ReflectProperies(document, doc);
      switch (document.Type)
      {
        case SOLDEVO.Briefcase.Common.DAL.DocumentType.Created:
          doc.Type = DAL.DocumentType.Created;
          break;
        case SOLDEVO.Briefcase.Common.DAL.DocumentType.Incoming:
          doc.Type = DAL.DocumentType.Incoming;
          break;
        case SOLDEVO.Briefcase.Common.DAL.DocumentType.Project:
          doc.Type = DAL.DocumentType.Project;
          break;
      }
      // When the stored status is null, the exchange status keeps its default.
      if (document.Status != null)
        switch (document.Status)
        {
          case SOLDEVO.Briefcase.Common.DAL.Status.AtRegistration1:
            doc.Status = Status.AtRegistration1;
            break;
          case SOLDEVO.Briefcase.Common.DAL.Status.AtRegistration2:
            doc.Status = Status.AtRegistration2;
            break;
          case SOLDEVO.Briefcase.Common.DAL.Status.AtSight:
            doc.Status = Status.AtSight;
            break;
          case SOLDEVO.Briefcase.Common.DAL.Status.AtSignature:
            doc.Status = Status.AtSignature;
            break;
          case SOLDEVO.Briefcase.Common.DAL.Status.Created:
            doc.Status = Status.Created;
            break;
          case SOLDEVO.Briefcase.Common.DAL.Status.Initialed:
            doc.Status = Status.Initialed;
            break;
          case SOLDEVO.Briefcase.Common.DAL.Status.NotSigned:
            doc.Status = Status.NotSigned;
            break;
          case SOLDEVO.Briefcase.Common.DAL.Status.Registered:
            doc.Status = Status.Registered;
            break;
          case SOLDEVO.Briefcase.Common.DAL.Status.Signed:
            doc.Status = Status.Signed;
            break;
        }
      if (document.RegistrationInfo != null)
        doc.RegistrationInfo = new Types.RegistrationInfo { Date = document.RegistrationInfo.Date, Number = document.RegistrationInfo.Number };

      // Group and access are copied into new exchange objects each time, without any cache.
      if (document.BCGroup != null)
      {
        Group group = new Group();
        ReflectProperies(document.BCGroup, group);
        doc.Group = group;
      }

      if (document.Access != null)
      {
        Access access = new Access();
        ReflectProperies(document.Access, access);
        doc.Access = access;
      }

      switch (document.docKind)
      {
        case SOLDEVO.Briefcase.Common.DAL.KIND_DOC.KDT_INCOME: doc.docKind = Briraria.Delo96.Api.Entities.KIND_DOC.KDT_INCOME; break;
        case SOLDEVO.Briefcase.Common.DAL.KIND_DOC.KDT_OUTCOME: doc.docKind = Briraria.Delo96.Api.Entities.KIND_DOC.KDT_OUTCOME; break;
        case SOLDEVO.Briefcase.Common.DAL.KIND_DOC.KDT_PROJECT: doc.docKind = Briraria.Delo96.Api.Entities.KIND_DOC.KDT_PROJECT; break;
        case SOLDEVO.Briefcase.Common.DAL.KIND_DOC.OBJ_INCOME: doc.docKind = Briraria.Delo96.Api.Entities.KIND_DOC.OBJ_INCOME; break;
        case SOLDEVO.Briefcase.Common.DAL.KIND_DOC.OBJ_OUTCOME: doc.docKind = Briraria.Delo96.Api.Entities.KIND_DOC.OBJ_OUTCOME; break;
      }

      // The control contact is taken from the exchange contacts cache or converted; the contact
      // converter itself appends it to contacts.
      if (document.Control != null)
      {
        Control control = new Control();
        ReflectProperies(document.Control, control);
        if (document.Control.Contact != null)
        {
          Types.Contact contact = contacts.FirstOrDefault(a => a.LID == document.Control.Contact.LID);
          if (contact == null)
            contact = Convert(document.Control.Contact, null, contacts, organizations, departments, officialPersons, persons, regions);
          control.Contact = contact;
        }
        doc.Control = control;
      }

      // Rubrics are cached by LID, so documents that share a rubric reference one exchange object.
      if (document.Rubric != null)
        foreach (var rubric in document.Rubric)
        {
          var r = rubrics.FirstOrDefault(rl => rl.LID == rubric.LID);
          if (r == null)
          {
            r = new Rubric();
            ReflectProperies(rubric, r);
            rubrics.Add(r);
          }
          doc.Rubric.Add(r);
        }

      // Each author becomes a new DocumentAuthor. Its registration info is passed to the contact
      // converter and also copied onto the author itself.
      if (document.Author != null)
        foreach (var a in document.Author)
        {
          if (a.Contact != null)
          {
            var contact = contacts.FirstOrDefault(ac => ac.LID == a.Contact.LID);
            if (contact == null)
              contact = Convert(a.Contact, a.RegistrationInfo, contacts, organizations, departments, officialPersons, persons, regions);
            var author = new Types.DocumentAuthor {Contact = contact};
            if (a.RegistrationInfo != null)
              author.RegistrationInfo = new Types.RegistrationInfo {Date = a.RegistrationInfo.Date, Number = a.RegistrationInfo.Number};
            doc.Author.Add(author);
          }
        }

      // Null writers and addressees are skipped; every other one is wrapped around a cached or
      // newly converted contact.
      if (document.Writer != null)
        foreach (var writer in document.Writer)
          if (writer != null)
          {
            var contact = contacts.FirstOrDefault(a => a.LID == writer.LID);
            if (contact == null)
              contact = Convert(writer, null, contacts, organizations, departments, officialPersons, persons, regions);
            doc.Writer.Add(new Types.Writer {Contact = contact});
          }

      if (document.Addressee != null)
        foreach (var addressee in document.Addressee)
          if (addressee != null)
          {
            var contact = contacts.FirstOrDefault(a => a.LID == addressee.LID);
            if (contact == null)
              contact = Convert(addressee, null, contacts, organizations, departments, officialPersons, persons, regions);
            doc.Addressee.Add(new Types.Addressee { Contact = contact });
          }

      // Additional fields are copied one to one with no lookup.
      if (document.AdditionalField != null)
        foreach (var additionalField in document.AdditionalField)
        {
          AdditionalField field = new AdditionalField();
          ReflectProperies(additionalField, field);
          doc.AdditionalField.Add(field);
        }

      // Folders are matched by exchange Id against DAL LID and converted when missing, then
      // appended.
      if (document.Folder != null)
        foreach (var userFolder in document.Folder)
        {
          var folder = folders.FirstOrDefault(f => f.Id == userFolder.LID);
          if (folder == null)
          {
            folder = Convert(userFolder);
            folders.Add(folder);
          }
          doc.folders.Add(folder);
        }

      // Every file of the document is converted here, including task and approval files. The task
      // and approval converters called further down then find these instances in files by LID and
      // attach the same objects to their own lists.
      if (dalfiles != null)
        foreach (var deloFile in dalfiles.Where(f => f.Document == document))
        {
          var file = files.FirstOrDefault(f => f.LID == deloFile.LID);
          if (file == null)
          {
            file = Convert(deloFile, doc, null, null, null, dalEdss);
            files.Add(file);
          }
          // Task and approval files go to their own lists, not to the document's.
          if (deloFile.Task == null && deloFile.Approval == null)
            doc.File.Add(file);
        }

      // The visa converter appends each new visa to doc.Visa itself.
      if (dalvisas != null)
        foreach (var visaData in dalvisas.Where(v => v.Document == document))
        {
          var visa = visas.FirstOrDefault(f => f.LID == visaData.LID);
          if (visa == null)
          {
            visa = Convert(visaData, doc, contacts, organizations, departments, officialPersons, persons, regions);
            visas.Add(visa);
          }
        }

      // Approvals receive the shared files list, so their files resolve to the instances created
      // by the document pass above.
      if (dalApprovals != null)
        foreach (var approvalData in dalApprovals.Where(a => a.Document == document))
        {
          var approval = approvals.FirstOrDefault(f => f.LID == approvalData.LID);
          if (approval == null)
          {
            approval = Convert(approvalData, doc, contacts, organizations, departments, officialPersons, persons, regions, files, dalfiles, dalEdss);
            approvals.Add(approval);
          }
        }

      // The link converter appends each new link to doc.Link and caches link types by LID.
      if (dalLinks != null)
        foreach (var linkData in dalLinks.Where(l => l.Document == document))
        {
          var link = links.FirstOrDefault(l => l.LID == linkData.LID);
          if (link == null)
          {
            link = Convert(linkData, doc, linkTypes);
            links.Add(link);
          }
        }

      // TaskList is recreated whenever dalTasks is non-null, even when no task belongs to this
      // document. Each task converter then appends to it.
      if (dalTasks != null)
      {
        doc.TaskList = new TaskList();
        foreach (var taskData in dalTasks.Where(t => t.Document == document))
        {
          var task = tasks.FirstOrDefault(t => t.LID == taskData.LID);
          if (task == null)
          {
            task = Convert(taskData, doc, contacts, organizations, departments, officialPersons, persons, regions, executionStatuses,
              categories, files, dalfiles, dalEdss);
            tasks.Add(task);
          }
        }
      }
      return doc;
    }
    
    /// <summary>
    /// Converts a DAL task with its author, control, category, additional fields, executors and
    /// files. Executor files are those whose Executor is that executor; task files are those
    /// pointing at this task with no executor, so no file lands in both lists.
    /// task.AdditionalField, task.Executor and dalFiles must be non-null, and when Author is set
    /// its Contact must be too.
    /// </summary>
    public static Types.Task Convert(this SOLDEVO.Briefcase.Common.DAL.Task task,
      Document document,
      List<Types.Contact> contacts,
      List<Organization> organizations,
      List<ContactDepartment> departments,
      List<OfficialPerson> officialPersons,
      List<PrivatePerson> persons,
      List<Region> regions,
      List<ExecutionStatus> executionStatuses,
      List<Category> categories,
      List<Types.DeloFile> files,
      List<DAL.DeloFile> dalFiles,
      List<DAL.EDS> dalEdss)
    {
      Task nTask = new Task();
      ReflectProperies(task, nTask);

      if (task.Author != null)
      {
        Types.Contact contact = contacts.FirstOrDefault(c => c.LID == task.Author.Contact.LID);
        if (contact == null)
          contact = Convert(task.Author.Contact, null, contacts, organizations, departments, officialPersons, persons, regions);
        ResolutionAuthor author = new ResolutionAuthor();
        author.Contact = contact;
        author.SignDate = task.Author.SignDate;
        nTask.Author = author;
      }

      if (task.Control != null)
      {
        Types.Control control = new Types.Control();
        ReflectProperies(task.Control, control);
        if (task.Control.Contact != null)
        {
          Types.Contact contact = contacts.FirstOrDefault(a => a.LID == task.Control.Contact.LID);
          if (contact == null)
            contact = Convert(task.Control.Contact, null, contacts, organizations, departments, officialPersons, persons, regions);
          control.Contact = contact;
        }
        nTask.Control = control;
      }

      // Categories are cached by LID; a new one is copied and appended.
      if (task.Category != null)
      {
        Category category = categories.FirstOrDefault(c => c.LID == task.Category.LID);
        if (category == null)
        {
          category = new Category();
          ReflectProperies(task.Category, category);
          categories.Add(category);
        }
        nTask.Category = category;
      }

      foreach (DAL.AdditionalField additionalFieldData in task.AdditionalField)
      {
        Types.AdditionalField additionalField = new Types.AdditionalField();
        ReflectProperies(additionalFieldData, additionalField);
        nTask.AdditionalField.Add(additionalField);
      }

      // Each executor becomes a new exchange object; executors are not cached across tasks.
      foreach (DAL.Executor executorData in task.Executor)
      {
        Types.Executor executor = new Executor();
        ReflectProperies(executorData, executor);
        if (executorData.Contact != null)
        {
          Types.Contact contact = contacts.FirstOrDefault(c => c.LID == executorData.Contact.LID);
          if (contact == null)
            contact = Convert(executorData.Contact, null, contacts, organizations, departments, officialPersons, persons, regions);
          executor.Contact = contact;
        }
        // Execution statuses are cached by LID, so executors that share a status share one
        // exchange object.
        if (executorData.Status != null)
        {
          Types.ExecutionStatus status = executionStatuses.FirstOrDefault(s => s.LID == executorData.Status.LID);
          if (status == null)
          {
            status = new ExecutionStatus();
            ReflectProperies(executorData.Status, status);
            executionStatuses.Add(status);
          }
          executor.Status = status;
        }
        // Files are reused from the files list when already converted, usually by the document
        // pass, and are added to this executor's list in every case.
        foreach (DAL.DeloFile deloFile in dalFiles.Where(f => f.Executor == executorData))
        {
          Types.DeloFile file = files.FirstOrDefault(f => f.LID == deloFile.LID);
          if (file == null)
          {
            file = Convert(deloFile, document, null, nTask, executor, dalEdss);
            files.Add(file);
          }
          executor.File.Add(file);
        }
        nTask.Executor.Add(executor);
      }

      switch (task.Type)
      {
        case DAL.TaskType.Point:
          nTask.Type = TaskType.Point;
          break;
        case DAL.TaskType.Resolution:
          nTask.Type = TaskType.Resolution;
          break;
      }
      
      foreach (DAL.DeloFile deloFile in dalFiles.Where(f => f.Task == task && f.Executor == null))
      {
        Types.DeloFile file = files.FirstOrDefault(f => f.LID == deloFile.LID);
        if (file == null)
        {
          file = Convert(deloFile, document, null, nTask, null, dalEdss);
          files.Add(file);
        }
        nTask.File.Add(file);
      }

      // The converter attaches the task itself, creating TaskList when needed, so callers must not
      // add it again.
      if (document.TaskList == null)
        document.TaskList = new TaskList();
      document.TaskList.Task.Add(nTask);
      
      return nTask;
    }

    /// <summary>
    /// Converts the approval, its contact and the files whose Approval is this approval, then
    /// appends the approval to document.Approval. dalFiles must be non-null.
    /// </summary>
    public static Types.Approval Convert(this DAL.Approval approval,
      Document document,
      List<Types.Contact> contacts, 
      List<Organization> organizations, 
      List<ContactDepartment> departments, 
      List<OfficialPerson> officialPersons, 
      List<PrivatePerson> persons, 
      List<Region> regions,
      List<Types.DeloFile> files,
      List<DAL.DeloFile> dalFiles,
      List<DAL.EDS> dalEdss)
    {
      var t = new Types.Approval();
      ReflectProperies(approval, t);

      if (approval.Contact != null)
      {
        var contact = contacts.FirstOrDefault(c => c.LID == approval.Contact.LID);
        if (contact == null)
          contact = Convert(approval.Contact, null, contacts, organizations, departments, officialPersons, persons, regions);
        t.Contact = contact;
      }

      // Only Sign and Visa are mapped; other values leave the exchange default.
      switch (approval.Kind)
      {
        case DAL.ApprovalKind.Sign:
          t.Kind = ApprovalKind.Sign;
          break;
        case DAL.ApprovalKind.Visa:
          t.Kind = ApprovalKind.Visa;
          break;
      }

      foreach (var deloFile in dalFiles.Where(f => f.Approval == approval))
      {
        var file = files.FirstOrDefault(f => f.LID == deloFile.LID);
        if (file == null)
        {
          file = Convert(deloFile, document, t, null, null, dalEdss);
          files.Add(file);
        }
        t.File.Add(file);
      }

      document.Approval.Add(t);

      return t;
    }

    /// <summary>
    /// Converts the visa and its contact, then appends the visa to document.Visa.
    /// </summary>
    public static Types.Visa Convert(this DAL.Visa visa,
      Document document,
      List<Types.Contact> contacts, 
      List<Organization> organizations, 
      List<ContactDepartment> departments, 
      List<OfficialPerson> officialPersons, 
      List<PrivatePerson> persons, 
      List<Region> regions)
    {
      var t = new Types.Visa();
      ReflectProperies(visa, t);

      if (visa.Contact != null)
      {
        var contact = contacts.FirstOrDefault(c => c.LID == visa.Contact.LID);
        if (contact == null)
          contact = Convert(visa.Contact, null, contacts, organizations, departments, officialPersons, persons, regions);
        t.Contact = contact;
      }

      document.Visa.Add(t);

      return t;
    }

    /// <summary>
    /// Link types are cached in linkTypes by LID. A null LinkType leaves the exchange link without
    /// one. The new link is appended to document.Link.
    /// </summary>
    public static Types.Link Convert(this DAL.Link link,
      Document document,
      List<LinkType> linkTypes)
    {
      var t = new Types.Link();
      ReflectProperies(link, t);

      if (link.LinkType != null)
      {
        Types.LinkType linkType = linkTypes.FirstOrDefault(l => l.LID == link.LinkType.LID);
        if (linkType == null)
        {
          linkType = new Types.LinkType();
          ReflectProperies(link.LinkType, linkType);
          linkTypes.Add(linkType);
        }
        t.LinkType = linkType;
      }

      document.Link.Add(t);

      return t;
    }

    /// <summary>
    /// Copies simple fields and converts every signature in dalEdss whose DeloFile is this file,
    /// mapping KindID by member name. dalEdss must be non-null.
    /// </summary>
    public static Types.DeloFile Convert(this DAL.DeloFile deloFile,
      Document document,
      Types.Approval approval,
      Types.Task task,
      Types.Executor executor,
      List<DAL.EDS> dalEdss)
    {
      var file = new Types.DeloFile();
      ReflectProperies(deloFile, file);

      foreach (var eds in dalEdss.Where(e => e.DeloFile == deloFile))
      {
        var nEDS = new EDS();
        ReflectProperies(eds, nEDS);
        switch (eds.KindID)
        {
          case DAL.EDSKind.Acquaint:
            nEDS.KindID = EDSKind.Acquaint;
            break;
          case DAL.EDSKind.Approve:
            nEDS.KindID = EDSKind.Approve;
            break;
          case DAL.EDSKind.Author:
            nEDS.KindID = EDSKind.Author;
            break;
          case DAL.EDSKind.Confirm:
            nEDS.KindID = EDSKind.Confirm;
            break;
          case DAL.EDSKind.Identity:
            nEDS.KindID = EDSKind.Identity;
            break;
          case DAL.EDSKind.Undefined:
            nEDS.KindID = EDSKind.Undefined;
            break;
        }
        file.EDS.Add(nEDS);
      }

      return file;
    }

    /// <summary>
    /// Returns the cached exchange contact for this LID, or builds a new one with its organization,
    /// department, official person, person, addresses and econtacts. contactData.Address and
    /// contactData.Econtact must be non-null when a new contact is built. A null input returns
    /// null.
    /// </summary>
    public static Types.Contact Convert(this DAL.Contact contactData, 
      DAL.RegistrationInfo regInfo,
      List<Types.Contact> contacts, 
      List<Organization> organizations, 
      List<ContactDepartment> departments, 
      List<OfficialPerson> officialPersons, 
      List<PrivatePerson> persons, 
      List<Region> regions)
    {
      if (contactData == null)
        return null;
      
      var c = contacts.FirstOrDefault(a => a.LID == contactData.LID);
      if (c == null)
      {
        c = new Types.Contact();
        ReflectProperies(contactData, c);

        // An organization already in the cache is reused as the same object, so contacts of one
        // organization share it.
        if (contactData.Organization != null && contactData.Organization.LID != null)
        {
          Organization organization = organizations.FirstOrDefault(o => o.LID == contactData.Organization.LID);
          if (organization == null)
          {
            organization = new Organization();
            ReflectProperies(contactData.Organization, organization);
          }
          
          c.Organization = organization;
          organizations.Add(organization);
        }

        // Department, official person and person use the same cache-then-new lookup as the
        // organization, keyed by LID.
        if (contactData.Department != null)
        {
          ContactDepartment department = departments.FirstOrDefault(o => o.LID == contactData.Department.LID);
          if (department == null)
          {
            department = new ContactDepartment();
            ReflectProperies(contactData.Department, department);
          }

          c.Department = department;
          departments.Add(department);
        }

        if (contactData.OfficialPerson != null)
        {
          OfficialPerson oPerson = officialPersons.FirstOrDefault(o => o.LID == contactData.OfficialPerson.LID);
          if (oPerson == null)
          {
            oPerson = new OfficialPerson();
            ReflectProperies(contactData.OfficialPerson, oPerson);
          }

          c.OfficialPerson = oPerson;
          officialPersons.Add(oPerson);
        }

        if (contactData.Person != null)
        {
          PrivatePerson pPerson = persons.FirstOrDefault(o => o.LID == contactData.Person.LID);
          if (pPerson == null)
          {
            pPerson = new PrivatePerson();
            ReflectProperies(contactData.Person, pPerson);
          }

          c.Person = pPerson;
          persons.Add(pPerson);
        }

        // Each address is copied into a new exchange object. Its region is looked up in the
        // regions cache by LID, and a new Region is built when it is not found.
        foreach (DAL.Address addressData in contactData.Address)
        {
          Types.Address address = new Types.Address();
          ReflectProperies(addressData, address);
          if (addressData.Region != null)
          {
            Region region = regions.FirstOrDefault(r => r.LID == addressData.Region.LID);
            if (region == null)
            {
              region = new Region();
              ReflectProperies(addressData.Region, region);
            }
            address.Region = region;
          }
          c.Address.Add(address);
        }

        // Econtacts are copied one to one into new exchange objects.
        foreach (DAL.Econtact econtactData in contactData.Econtact)
        {
          Econtact econtact = new Econtact();
          ReflectProperies(econtactData, econtact);
          c.Econtact.Add(econtact);
        }

      }

      contacts.Add(c);

      return c;
    }
    
    #endregion
  }
}
