/*
 * Builds the named item lists (DicItem collections) that the mobile client receives, reading
 * stored per-user lists through UserRepository over NHibernate sessions and classifier and owner
 * data through IDeloApi. The constructor turns each given department id into the ISN of that
 * department's first user and keeps these ids for later queries. Add and AddRange build a
 * dictionary for each requested type at once and append it to one shared Dictionaries collection,
 * which ToDictionaryList returns. The CreateContact overloads, CreateAddress and CreateEcontact
 * turn organization, department and contact records into Contact objects, with optional removal of
 * control characters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.DeloExport;
using Briraria.Delo.Common;
using Briraria.Delo.WF;
using Briraria.Delo96.Api.Entities;
using log4net;
using NHibernate;
using ClassifEntity = Briraria.Delo.Common.ClassifEntity;
using ClassifTree = Briraria.Delo.Common.ClassifTree;

namespace SOLDEVO.Briefcase.WF.Helpers
{
  /// <summary>
  /// Реализует построитель словарей Мобильного делопроизводства.
  /// </summary>
  public class DictionariesBuilder
  {
    private static readonly ILog Logger = LogManager.GetLogger(typeof (DictionariesBuilder));
    private readonly IDeloApi _iDeloApi;
    private readonly Dictionaries _items;
    /// <summary>
    /// One entry per department that resolved and had at least one user, holding that user's
    /// ISN_LCLASSIF as an invariant-culture string; it is filled only in the constructor.
    /// </summary>
    private readonly IList<string> _userIds;
    /// <summary>
    /// Passed to GetDepartmentById in CreateServerOptionsDic, so it is used there as a department
    /// id.
    /// </summary>
    private readonly int _chiefUserId;
    /// <summary>
    /// When true, each built dictionary's items are sorted by Value.
    /// </summary>
    private readonly bool _orderByName;
    /// <summary>
    /// When true, address and e-mail strings pass through XmlHelper.RemoveControlCharacters before
    /// being placed in a Contact.
    /// </summary>
    private readonly bool _replaceInacceptibleCharacters;
    private readonly RequestCreateSettings _settings;

    public DictionariesBuilder(IDeloApi iDeloApi, IEnumerable<int> userDepartmentIds, int chiefUserId, bool orderByName, bool replaceInacceptibleCharacters, RequestCreateSettings settings)
    {
      _iDeloApi = iDeloApi;
      _items = new Dictionaries();
      _userIds = new List<string>();
      _chiefUserId = chiefUserId;
      _orderByName = orderByName;
      _replaceInacceptibleCharacters = replaceInacceptibleCharacters;
      _settings = settings;

      // где найти по заданным userDepartmentId отдел пользователя
      foreach (List<USER_CL_Entity> users in userDepartmentIds.Select(userDepartmentId => DeloApiHelper.GetDepartmentById(_iDeloApi, userDepartmentId)).Where(workerDepartment => !ReferenceEquals(workerDepartment, null)).Select(workerDepartment => DeloApiHelper.GetUsers(_iDeloApi, workerDepartment)).Where(users => users.Count > 0))
      {
        _userIds.Add(users.First().ISN_LCLASSIF.ToString(CultureInfo.InvariantCulture));
      }
    }

    /// <summary>
    /// The dictionary is built immediately, so any query failure surfaces here. The builder is
    /// returned so calls can be chained.
    /// </summary>
    public DictionariesBuilder Add(DictionaryType dicType)
    {
      _items.Add(GetDictionaryByType(dicType));
      return this;
    }

    public DictionariesBuilder AddRange(IEnumerable<DictionaryType> dicTypes)
    {
      // Types are built in sequence; if one throws, the dictionaries built before it stay in
      // _items.
      dicTypes.Foreach(dicType => _items.Add(GetDictionaryByType(dicType)));
      return this;
    }

    public Dictionaries ToDictionaryList()
    {
      // Returns the builder's own collection, so dictionaries added after this call also appear in
      // it.
      return _items;
    }

    public Dictionary GetDictionaryByType(DictionaryType dicType)
    {
      switch (dicType)
      {
        case DictionaryType.DicDep:
          var dep = GetDictionary(_userIds, "DEPARTMENT_LIST");
          var depDic = new List<DicItem>();
          foreach (var department in dep)
          {
            // Rows with the same Id are merged. The first keeps its Group, or "Основная" when it
            // has none, and each later duplicate appends ",group" to it. For example, rows A(group
            // "X"), B, A(no group) give B, then A with Group "X,Основная".
            var x = depDic.FirstOrDefault(d => d.Id == department.Id);
            if (x == null)
            {
              if (department.Group == null)
              {
                department.Group = "Основная";
              }
              depDic.Add(department);
            }
            else
            {
              // Removing and re-adding moves the merged item to the end, so the unsorted order
              // follows each Id's last occurrence.
              depDic.Remove(x);
              x.Group += "," + (department.Group ?? "Основная");
              depDic.Add(x);
            }
          }
          return new Dictionary { Item = _orderByName && depDic.Count > 0 ? depDic.OrderBy(d => d.Value).ToList() : depDic, Name = "DEPARTMENT_LIST" };
        case DictionaryType.DicStText:
          var stTextList = GetDictionary(_userIds, "STTEXT_LIST");
          // Reached when the user ids give nothing, including after GetDictionary's own default
          // fallback, or when no user ids were resolved at all. It retries with the fixed id
          // "-99", which GetDictionary parses as an int.
          if (stTextList.Count == 0)
          {
            stTextList = GetDictionary(new List<string> { "-99" }, "STTEXT_LIST");
          }
          return new Dictionary { Item = _orderByName && stTextList.Count > 0 ? stTextList.OrderBy(d => d.Value).ToList() : stTextList, Name = "STTEXT_LIST" };
        case DictionaryType.DicVisa:
          // The session lives only for this case and is disposed when the using block returns.
          using (ISession session = NHibernateHelper.OpenSession())
          {
            var visaTypes = new UserRepository().GetVisaTypes(session);
            var visas = visaTypes.Select(v => new DicItem { Id = v.Id, Value = v.Name, Sign = v.Sign, Type = (int)v.Type, Modified = v.Changed }).ToList();
            return new Dictionary { Item = _orderByName && visas.Count > 0 ? visas.OrderBy(d => d.Value).ToList() : visas, Name = "VISA_TYPE" };
          }
        case DictionaryType.DicResCat:
          // Resolution categories, and statuses below, come only from the list stored under user
          // 0, with no per-user lookup.
          var cats = GetDictionary("RESOLUTION_CATEGORY");
          return new Dictionary { Item = _orderByName && cats.Count > 0 ? cats.OrderBy(d => d.Value).ToList() : cats, Name = "RESOLUTION_CATEGORY" };
        case DictionaryType.ServerOptions:
          var serverOptions = CreateServerOptionsDic();
          return new Dictionary { Item = _orderByName && serverOptions.Count > 0 ? serverOptions.OrderBy(d => d.Value).ToList() : serverOptions, Name = "ServerOptions" };
        case DictionaryType.DicStatReply:
          var statuses = GetDictionary("STATUS_REPLY");
          return new Dictionary { Item = _orderByName && statuses.Count > 0 ? statuses.OrderBy(d => d.Value).ToList() : statuses, Name = "STATUS_REPLY" };
        default:
          // Any DictionaryType not listed above is rejected here.
          throw new Exception(string.Format("Метод GetDictionaryByType не поддерживает выгрузку объектов типа '{0}'.", dicType));
      }
    }

    /// <summary>
    /// Построитель словаря ServerOptions
    /// </summary>
    /// <returns>Словарь ServerOptions</returns>
    private List<DicItem> CreateServerOptionsDic()
    {
      // The chief's department supplies the FIO (SURNAME) and Post (DUTY) values. UserId is its
      // first user, so departmentUsers[0] throws when that department has no users.
      var department = DeloApiHelper.GetDepartmentById(_iDeloApi, _chiefUserId);
      var departmentUsers = DeloApiHelper.GetUsers(_iDeloApi, department); //параметр словаря UserId заполняется отделом начальника задания
      var deloOwner = (DELO_OWNER_Entity)_iDeloApi.Load(new DELO_OWNER_Ref());
      ORGANIZ_CL_Entity org = null;
      // The organization is loaded only when the owner has a DUE_ORGANIZ. Otherwise the
      // Organization item falls back to the owner's NAME.
      if (!string.IsNullOrEmpty(deloOwner.DUE_ORGANIZ))
      {
        org = (ORGANIZ_CL_Entity)_iDeloApi.Load(deloOwner.ORGANIZ_Ref);
      }
      var dic = new List<DicItem>
                    {
                      new DicItem { Id = "UserId", Value = departmentUsers[0].ISN_LCLASSIF.ToString(CultureInfo.InvariantCulture) },
                      new DicItem { Id = "FIO", Value = department.SURNAME },
                      new DicItem { Id = "Post", Value = department.DUTY },
                      new DicItem { Id = "InitializeResolutionServiceId", Value = "MOBILE2C-HIEF-SUBS-BIT1-M2FOR2DELO96" },
                    };
      if (org != null)
      {
        dic.Add(new DicItem { Id = "Organization", Value = org.CLASSIF_NAME });
      }
      else
      {
        dic.Add(new DicItem { Id = "Organization", Value = deloOwner.NAME });
      }
      return dic;
    }

    /// <summary>
    /// An empty id list returns an empty list straight away, without the default fallback below.
    /// Each id must parse as an int or int.Parse throws. Results from all ids share one session and
    /// are concatenated in id order; a non-empty Contact text is deserialized with Serializer.
    /// </summary>
    private List<DicItem> GetDictionary(IList<string> userIds, string dicName)
    {
      var itemsList = new List<DicItem>();
      if (userIds.Count == 0)
      {
        return itemsList;
      }
      var userRep = new UserRepository();
      using (ISession session = NHibernateHelper.OpenSession())
      {
        foreach (var userId in userIds)
        {
          itemsList.AddRange(userRep.GetDictionary(int.Parse(userId), dicName, session, true)
                              .Select(
                                d =>
                                new DicItem
                                  {
                                    Contact =
                                      string.IsNullOrEmpty(d.Contact)
                                        ? null
                                        : Serializer.Deserialize<Contact>(
                                          d.Contact),
                                    Group = d.Group,
                                    Id = d.ElementId,
                                    Modified = d.Changed,
                                    Value = d.Value
                                  }));
        }

        //Если в списке пользователя пусто, то выполняется поиск списка по умолчанию.
        if (!itemsList.Any())
        {
          itemsList.AddRange(userRep.GetDictionary(0, dicName, session, false)
                               .Select(d => new DicItem
                                              {
                                                Contact = string.IsNullOrEmpty(d.Contact) ? null : Serializer.Deserialize<Contact>(
                                                  d.Contact),
                                                Group = d.Group,
                                                Id = d.ElementId,
                                                Modified = d.Changed,
                                                Value = d.Value
                                              }));
        }
      }
      return itemsList;
    }

    /// <summary>
    /// Reads only the list stored under user 0, with no per-user lookup or fallback.
    /// </summary>
    private List<DicItem> GetDictionary(string dicName)
    {
      var itemsList = new List<DicItem>();

      var userRep = new UserRepository();
      using (ISession session = NHibernateHelper.OpenSession())
      {        
        itemsList.AddRange(userRep.GetDictionary(0, dicName, session, false)
                            .Select(d => new DicItem
                                           {
                                             Contact = string.IsNullOrEmpty(d.Contact) ? null : Serializer.Deserialize<Contact>(
                                               d.Contact),
                                             Group = d.Group,
                                             Id = d.ElementId,
                                             Modified = d.Changed,
                                             Value = d.Value
                                           }));
      }
      return itemsList;
    }

    /// <summary>
    /// Collects, per user, the user lists of classifier 104 whose NAME starts with "ММР", ordered
    /// by ALL_FLAG. It groups their items by the list name with that prefix stripped and trimmed,
    /// then turns each group into department items.
    /// </summary>
    private List<DicItem> GetDepList(IList<string> userIds)
    {
      var itemsList = new List<DicItem>();
      if (userIds.Count == 0)
      {
        return itemsList;
      }
      var items = new Dictionary<string, List<LIST_ITEMS_Entity>>(); // группа - список отделов СШ
      foreach (var userId in userIds)
      {
        try
        {
          // Empty ids are skipped rather than sent as search criteria.
          if (string.IsNullOrEmpty(userId))
          {
            continue;
          }
          var arguments = new SearchArguments { Result = "USER_LISTS" };
          arguments.AppendCriterion("USER_LISTS.USER_LISTS.ISN_LCLASSIF", userId);
          arguments.AppendCriterion("USER_LISTS.USER_LISTS.CLASSIF_ID", "104");
          var userList = _iDeloApi.Search(ref arguments).Cast<USER_LISTS_Entity>().Where(ul => ul.NAME.StartsWith("ММР")).OrderBy(ul => ul.ALL_FLAG).ToList();
          if (userList == null)
          {
            Logger.Debug("userList: NULL ");
            continue;
          }
          foreach (var invList in userList)
          {
            var i = invList;
            // A list whose ISN_LIST differs from REF_ISN_LIST is replaced by the list it refers
            // to, whose items are then used.
            if (i.ISN_LIST != i.REF_ISN_LIST)
            {
              i = (USER_LISTS_Entity)_iDeloApi.Load(new USER_LISTS_Ref(i.REF_ISN_LIST));
            }
            Logger.Debug("userList.LIST_ITEMS_List.Count: " + i.LIST_ITEMS_List.Count);
            if (i.LIST_ITEMS_List.Count == 0)
            {
              continue;
            }
            var name = i.NAME;
            if (name.StartsWith("ММР"))
            {
              name = name.Substring("ММР".Length).Trim();
            }
            // Lists that reduce to the same group name have their items merged under one key.
            if (items.ContainsKey(name))
            {
              items[name].AddRange(i.LIST_ITEMS_List);
            }
            else
            {
              items.Add(name, i.LIST_ITEMS_List);
            }
          }
        }
        catch (Exception ex)
        {
          // The error is logged and rethrown, so one failing user aborts the whole department
          // list.
          Logger.Error(ex.Message, ex);
          throw;
        }
      }
      Logger.Debug("Department list count: " + items.Count);
      if (items.Count == 0)
      {
        return itemsList;
      }
      foreach (var key in items.Keys)
      {
        var arguments = new SearchArguments { Result = "DEPARTMENT" };
        // The ISN criterion is every REF_ISN joined with a trailing "|"; for example, items with
        // REF_ISN 10 and 25 give "10|25|".
        var filter = items[key].Aggregate("", (s, i) => s + i.REF_ISN.ToString(CultureInfo.InvariantCulture) + "|");
        arguments.AppendCriterion(arguments.Result + ".ISN", filter);
        // Keeps non-deleted rows with IS_NODE 1 and orders them by the WEIGHT of the list item
        // whose REF_ISN equals the row's ISN_NODE, or 0 when there is none. Value is SURNAME, or
        // CLASSIF_NAME when SURNAME is empty.
        itemsList.AddRange(_iDeloApi.Search(ref arguments).Cast<DEPARTMENT_Entity>().Where(d => ((ClassifEntity)d).DELETED != 1 && ((ClassifTree)d).IS_NODE == 1)
                           .OrderBy(d => items[key].Where(u => u.REF_ISN == d.ISN_NODE).Select(u => u.WEIGHT).DefaultIfEmpty(0).FirstOrDefault())
                           .Select(d => new DicItem
                                          {
                                            Id = d.ISN_NODE.ToString(CultureInfo.InvariantCulture),
                                            Value = string.IsNullOrEmpty(d.SURNAME) ? d.CLASSIF_NAME : d.SURNAME,                                                                                    
                                            Contact = CreateContact(d),
                                            Group = key
                                          }).ToList());
      }
      return itemsList;
    }

    private Contact CreateContact(DEPARTMENT_Entity department)
    {
      // The owner record, and its organization when DUE_ORGANIZ is set, are loaded again for every
      // department passed in.
      var deloOwner = (DELO_OWNER_Entity)_iDeloApi.Load(new DELO_OWNER_Ref());
      ORGANIZ_CL_Entity org = null;
      if (!string.IsNullOrEmpty(deloOwner.DUE_ORGANIZ))
      {
        org = (ORGANIZ_CL_Entity)_iDeloApi.Load(deloOwner.ORGANIZ_Ref);
      }
      Contact contact;
      // A department with its own contact is described through the organization owning that
      // contact. Otherwise it is built from the department itself with the owner's organization.
      if (department.ISN_CONTACT.HasValue)
      {
        var dueOrganiz = DueDep2DueOrganiz(department);
        contact = CreateContact(deloOwner, string.IsNullOrEmpty(dueOrganiz) ? null : new ORGANIZ_CL_Ref(dueOrganiz), department.CONTACT_Ref, null);
      }
      else
      {
        contact = CreateContact(deloOwner, department, org, null);
      }
      return contact;
    }

    private string DueDep2DueOrganiz(DEPARTMENT_Entity dep)
    {
      // Returns the DUE of the department's linked contact, or null when Load yields null.
      var contact = (CONTACT_Entity)_iDeloApi.Load(dep.CONTACT_Ref);
      return contact?.DUE;
    }

    public Contact CreateContact(DELO_OWNER_Entity deloOwner, ORGANIZ_CL_Ref organizationRef, CONTACT_Ref contactRef, string officialFio)
    {
      var organization = (ORGANIZ_CL_Entity)_iDeloApi.Load(organizationRef);
      // With no contactRef, the organization contact with ORDERNUM 0 is chosen; otherwise the
      // contact whose Ref is SameAs contactRef. Either can be null.
      var contact = contactRef == null
                      ? organization.CONTACT_List.FirstOrDefault(c => c.ORDERNUM == 0 && c.ORDERNUM != null)
                      : organization.CONTACT_List.FirstOrDefault(c => contactRef.SameAs(c.Ref));
      var result = CreateContact(deloOwner, null, organization, contact);
      // A non-empty officialFio replaces the official person only when the chosen contact has
      // ORDERNUM 0.
      if (contact != null && contact.ORDERNUM == 0 && contact.ORDERNUM != null && !string.IsNullOrEmpty(officialFio))
      {
        result.OfficialPerson = new OfficialPerson { FIO = officialFio };
      }
      return result;
    }

    private Contact CreateContact(DELO_OWNER_Entity deloOwner, DEPARTMENT_Entity department, ORGANIZ_CL_Entity organization, CONTACT_Entity contact)
    {

      var result = new Contact
      {
        Organization = organization != null
                         ? new Organization
                         {
                           LID = organization.DUE,
                           ShortName = organization.CLASSIF_NAME,
                           FullName = organization.FULLNAME,
                           INN = organization.INN,
                           OKPO = organization.OKPO
                         }
                         : new Organization { ShortName = deloOwner.NAME },
        Address = organization != null
                    ? new List<Address>(CreateAddress(organization.ZIPCODE, organization.DUE_REGION, organization.CITY, organization.ADDRESS))
                    : null
      };

      if (department != null)
      {
        var depart = department;
        // For a node (IS_NODE 1), the Department part describes its parent, loaded through
        // ParentRef. The node itself becomes the OfficialPerson, and its own E_MAIL is used.
        if (depart.IS_NODE == 1)
        {
          department = (DEPARTMENT_Entity)_iDeloApi.Load(depart.ParentRef);
        }
        result.Department = new ContactDepartment
        {
          LID = department.DUE,
          Name = department.CLASSIF_NAME,
          Index = department.DEPARTMENT_INDEX
        };
        result.OfficialPerson = depart.IS_NODE == 1 ? new OfficialPerson { LID = depart.DUE, FIO = depart.SURNAME, Post = depart.DUTY, Index = depart.DEPARTMENT_INDEX } : null;
        // CreateEcontact yields nothing for an empty address, so Econtact can be an empty list.
        result.Econtact = new List<Econtact>(CreateEcontact("e", depart.IS_NODE == 1 ? depart.E_MAIL : department.E_MAIL));
      }
      if (contact != null)
      {
        // A given contact replaces any department e-mail, even with an empty list when the contact
        // has no E_MAIL.
        result.Econtact = new List<Econtact>(CreateEcontact("e", contact.E_MAIL));
        // Only contacts with ORDERNUM above 0 override the Department and OfficialPerson parts.
        if (contact.ORDERNUM > 0 && contact.ORDERNUM != null)
        {
          var id = contact.ISN_CONTACT.ToString(CultureInfo.InvariantCulture);
          if (!string.IsNullOrEmpty(contact.DEPARTMENT))
          {
            result.Department = new ContactDepartment
              {
                Name = contact.DEPARTMENT
              };
            // The contact's ISN becomes the Department LID only when the contact names neither a
            // person nor a post.
            if (string.IsNullOrEmpty(contact.SURNAME) && string.IsNullOrEmpty(contact.DUTY))
            {
              result.Department.LID = id;
            }
          }
          if (!string.IsNullOrEmpty(contact.SURNAME) || !string.IsNullOrEmpty(contact.DUTY))
          {
            result.OfficialPerson = new OfficialPerson { LID = id, FIO = contact.SURNAME, Post = contact.DUTY };
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Yields exactly one address. Text is always city and address joined by ", ", so a city "A"
    /// with no address gives "A, ".
    /// </summary>
    private IEnumerable<Address> CreateAddress(string zipcode, string dueRegion, string city, string addr)
    {
      if (!_replaceInacceptibleCharacters)
      {
        yield return new Address
        {
          ZipCode = zipcode,
          Region = new Region
          {
            Name = dueRegion
          },
          Text = city + ", " + addr
        };
      }
      else
      {
        yield return new Address
        {
          ZipCode = zipcode,
          Region = new Region
          {
            Name = XmlHelper.RemoveControlCharacters(dueRegion)
          },
          Text = XmlHelper.RemoveControlCharacters(city) + ", " + XmlHelper.RemoveControlCharacters(addr)
        };
      }
    }

    /// <summary>
    /// Yields one e-mail entry for a non-empty address and none otherwise.
    /// </summary>
    private IEnumerable<Econtact> CreateEcontact(string type, string address)
    {
      if (!string.IsNullOrEmpty(address))
      {
        if (!_replaceInacceptibleCharacters)
        {
          yield return new Econtact
          {
            Type = type,
            Address = address
          };
        }
        else
        {
          yield return new Econtact
          {
            Type = type,
            Address = XmlHelper.RemoveControlCharacters(address)
          };
        }
      }
    }

    /// <summary>
    /// Takes the first standard-text list named "ММР" belonging to any of the users (ISN_USER
    /// joined with "|") and follows its REF_ISN_STTEXT_LIST reference. Texts are ordered by WEIGHT.
    /// A found list with no texts returns null rather than an empty list.
    /// </summary>
    private List<DicItem> GetStTextList(IList<string> userIds)
    {
      var result = new List<DicItem>();
      if (userIds.Count == 0)
      {
        return result;
      }
      var arguments = new SearchArguments { Result = "STTEXT_LIST" };
      arguments.AppendCriterion("STTEXT_LIST.STTEXT_LIST.LIST_NAME", "ММР");
      arguments.AppendCriterion("STTEXT_LIST.STTEXT_LIST.ISN_USER", userIds.Aggregate("", (s, i) => s + i + "|"));
      var search = _iDeloApi.Search(ref arguments).Cast<STTEXT_LIST_Entity>().FirstOrDefault();
      if (search == null)
      {
        return result;
      }
      if (search.ISN_STTEXT_LIST != search.REF_ISN_STTEXT_LIST)
      {
        search = (STTEXT_LIST_Entity)_iDeloApi.Load(new STTEXT_LIST_Ref(search.REF_ISN_STTEXT_LIST));
      }
      if (search.STTEXT_List.Count == 0)
      {
        return null;
      }
      search.STTEXT_List.OrderBy(sl => sl.WEIGHT).Foreach(
        sl => result.Add(
          new DicItem { Id = sl.ISN_STTEXT.ToString(CultureInfo.InvariantCulture), Value = sl.STTEXT }));
      return result;
    }

    private List<DicItem> SearchClassif(string arg)
    {
      var result = new List<DicItem>();
      var args = new SearchArguments { Result = arg };
      // The criterion path repeats the classifier name; for example, arg "X" gives "X.X.DELETED"
      // with value "0". Results are ordered by WEIGHT.
      args.AppendCriterion(string.Format("{0}.{0}.DELETED", arg), "0");
      _iDeloApi.Search(ref args).Cast<ClassifEntity>().OrderBy(i => i.WEIGHT).Select(
        v => new DicItem { Id = v.ISN_LCLASSIF.ToString(CultureInfo.InvariantCulture), Value = v.CLASSIF_NAME }).Foreach(result.Add);
      return result;
    }
  }
}
