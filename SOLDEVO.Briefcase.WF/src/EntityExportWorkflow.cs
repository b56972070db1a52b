using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using log4net;
using SOLDEVO.Briefcase.Common;
using Briraria.Delo.Common;
using Briraria.Delo.WF;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.WF.Activities;
using Briraria.Delo96.WF.Services;
using SOLDEVO.Briefcase.WF.DeloExport;
using SOLDEVO.Briefcase.WF.Helpers;
using NHibernate.Linq; 

namespace SOLDEVO.Briefcase.WF
{
    public sealed class EntityExportWorkflow : SequentialWorkflowActivity
    {
        public EntityExportWorkflow()
        {
            InitializeComponent();
        }

        protected override void OnActivityExecutionContextLoad(IServiceProvider provider)
        {
            Console.SetOut(new System.IO.StreamWriter(System.IO.Stream.Null));
            Console.SetError(new System.IO.StreamWriter(System.IO.Stream.Null));
            _iDeloApi = (IDeloApi) provider.GetService(typeof (IDeloApi));
            _iDeloService = (IDeloService) provider.GetService(typeof (IDeloService));
            base.OnActivityExecutionContextLoad(provider);
        }

        public EntityBase Entity;
        [NonSerialized]
        IDeloApi _iDeloApi;
        [NonSerialized]
        IDeloService _iDeloService;
        [NonSerialized]
        UserRepository _repository;
        [NonSerialized]
        RequestCreateSettings _settings;
        int _isn;
        GetEntityActivity GetEntity;
        CodeActivity SaveEntityToDatabase;
        static readonly ILog Logger = LogManager.GetLogger(typeof(EntityExportWorkflow));    
		
        void LoadSettings()
        {
            _repository = new UserRepository();
            _settings = _repository.GetSettings().RequestCreateSettings;
            SettingsHelper.ConfigureLog4Net(_settings, Logger, this);
        }

        void SaveEntityToDatabase_ExecuteCode(object sender, EventArgs e)
        {
            var success = false;
            while (!success)
            {
                try
                {
                    LoadSettings();
                    success = true;
                }
                catch (Exception x)
                {
                    Logger.Error(x.Message, x);
                    System.Threading.Thread.Sleep(30000);
                }
            }
            var isList = this.Entity is USER_LISTS_Entity;
            var isStTextList = this.Entity is STTEXT_LIST_Entity;
            var isResolutionCategory = this.Entity is RESOLUTION_CATEGORY_CL_Entity;
            var isStatusReply = this.Entity is STATUS_REPLY_CL_Entity;
            var isVisaType = this.Entity is VISA_TYPE_CL_Entity;

            if (isResolutionCategory)
            {
                using (var session = NHibernateHelper.OpenSession())
                {
                    var dict = _repository.GetDictionary(0, "RESOLUTION_CATEGORY", session, true);
                    foreach (var userDictionary in dict)
                    {
                        _repository.DeleteObject(userDictionary, session);
                    }
                    var list = SearchClassif("RESOLUTION_CATEGORY_CL", "RESOLUTION_CATEGORY");
                    foreach (var userDictionary in list)
                    {
                        _repository.SaveObject(userDictionary, session);
                    }
                    var chiefs = _repository.GetChiefs(null, null, null, null, false, session);
                    foreach (var chief in chiefs)
                    {
                        var socketMessage = new SocketMessage
                        {
                            Receiver = chief.Email,
                            Type = "CHANGE",
                            Text = "RESOLUTION_CATEGORY",
                            Priority = 0.5f
                        };
                        _repository.SaveMessageForChief(socketMessage, chief, session);
                    }
                }
            }


            if (isList)
            {
                var list = (USER_LISTS_Entity) Entity;
                if (list.NAME.StartsWith("ММР"))
                {
                    
                    Logger.Debug("List isn: " + list.ISN_LIST);
                    var userId = list.ISN_LCLASSIF;
                    using (var session = NHibernateHelper.OpenSession())
                    {
                        var dicts = _repository.GetDictionary(userId, "DEPARTMENT_LIST", session, true);
                        foreach (var userDictionary in dicts)
                        {
                            Logger.Debug("Deleting value: " + userDictionary.Value);
                            _repository.DeleteObject(userDictionary, session);
                        }
                        var newDicts = GetDepList(userId);
                        foreach (var userDictionary in newDicts)
                        {
                            Logger.Debug("Adding value: " + userDictionary.Value);
                            _repository.SaveObject(userDictionary, session);
                        }
                        var chiefs = _repository.GetChiefs(null, null, null, null, false, session);
                        foreach (var chief in chiefs)
                        {
                            if (chief.UserId != userId && !chief.Workers.Any(w=> w.UserId == userId))
                            {
                                continue;
                            }
                            var socketMessage = new SocketMessage
                            {
                                Receiver = chief.Email,
                                Type = "CHANGE",
                                Text = "DEPARTMENT_LIST",
                                Priority = 0.5f
                            };
                            _repository.SaveMessageForChief(socketMessage, chief, session);
                        }

                    }
                }
                
            }
            if (isStTextList)
            {
                var stList = (STTEXT_LIST_Entity) Entity;
                if (stList.LIST_NAME.StartsWith("ММР"))
                {
                    var userId = stList.ISN_USER;
                    using (var session = NHibernateHelper.OpenSession())
                    {
                        var dicts = _repository.GetDictionary(userId, "STTEXT_LIST", session, true);
                        foreach (var userDictionary in dicts)
                        {
                            _repository.DeleteObject(userDictionary, session);
                        }
                        var newDicts = GetStTextList(userId);
                        foreach (var userDictionary in newDicts)
                        {
                            _repository.SaveObject(userDictionary, session);
                        }
                        var chiefs = _repository.GetChiefs(null, null, null, null, false, session);
                        foreach (var chief in chiefs)
                        {
                            if (userId!=0 && userId!=-99 && chief.UserId != userId && !chief.Workers.Any(w => w.UserId == userId))
                            {
                                continue;
                            }
                            var socketMessage = new SocketMessage
                            {
                                Receiver = chief.Email,
                                Type = "CHANGE",
                                Text = "STTEXT_LIST",
                                Priority = 0.5f
                            };
                            _repository.SaveMessageForChief(socketMessage, chief, session);
                        }
                    }
                }
            }
            if (isStatusReply)
            {
                using (var session = NHibernateHelper.OpenSession())
                {
                    var dict = _repository.GetDictionary(0, "STATUS_REPLY", session, true);
                    foreach (var userDictionary in dict)
                    {
                        _repository.DeleteObject(userDictionary, session);
                    }
                    var list = SearchClassif("STATUS_REPLY_CL", "STATUS_REPLY");
                    foreach (var userDictionary in list)
                    {
                        _repository.SaveObject(userDictionary, session);
                    }
                    var chiefs = _repository.GetChiefs(null, null, null, null, false, session);
                    foreach (var chief in chiefs)
                    {
                        var socketMessage = new SocketMessage
                        {
                            Receiver = chief.Email,
                            Type = "CHANGE",
                            Text = "STATUS_REPLY",
                            Priority = 0.5f
                        };
                        _repository.SaveMessageForChief(socketMessage, chief, session);
                    }
                }
            }
            if (isVisaType)
            {
                using (var session = NHibernateHelper.OpenSession())
                {
                    var allVisaTypes = _repository.GetVisaTypes(session).ToList();
                    var visaTypes = GetVisaKinds();
                    foreach (var visaType in visaTypes)
                    {
                        var vt = allVisaTypes.FirstOrDefault(v => v.Id == visaType.Id);
                        if (vt == null)
                        {
                            _repository.SaveObject(visaType, session);
                        }
                        else
                        {
                            vt.Name = visaType.Name;
                            _repository.SaveObject(vt, session);
                        }
                    }
                    allVisaTypes.Where(v => visaTypes.All(vt => vt.Id != v.Id)).Foreach(v => _repository.DeleteObject(v, session));

                    var chiefs = _repository.GetChiefs(null, null, null, null, false, session);
                    foreach (var chief in chiefs)
                    {
                        var socketMessage = new SocketMessage
                        {
                            Receiver = chief.Email,
                            Type = "CHANGE",
                            Text = "VISA_TYPE",
                            Priority = 0.5f
                        };
                        _repository.SaveMessageForChief(socketMessage, chief, session);
                    }
                }
            }
        }

        List<UserDictionary> GetStTextList(int userId)
        {
            var result = new List<UserDictionary>();
            using (var conn = new OleDbConnection(_settings.DBConnectionString))
            {
                var isSql = conn.ConnectionString.StartsWith("Provider=SQLOLEDB");
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"SELECT l.ISN_STTEXT
      ,l.STTEXT
      ,l.WEIGHT
  FROM STTEXT l inner join 
  STTEXT_LIST u on u.ISN_STTEXT_LIST=l.ISN_STTEXT_LIST 
  where LIST_NAME='ММР' AND u.ISN_USER="+userId+@"
ORDER BY l.WEIGHT";
                    Logger.Debug(cmd.CommandText);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader != null && reader.Read())
                        {
                            if (!reader.IsDBNull(0))
                            {
                                var id = isSql ? (decimal)reader.GetInt32(0) : reader.GetDecimal(0);
                                var value = reader.IsDBNull(1) ? "" : reader.GetString(1);
                                var weight = (int)(isSql ? (decimal)reader.GetInt32(2) : reader.GetDecimal(2));
                                result.Add(new UserDictionary
                                {
                                    DictionaryType = "STTEXT_LIST",
                                    ElementId = id.ToString(),
                                    UserId = userId,
                                    Value = value,
                                    Weight = weight
                                });
                            }
                        }
                    }
                }
            }
            return result;
        }

        private IEnumerable<UserDictionary> SearchClassif(string arg, string dicName)
        {
            var result = new List<UserDictionary>();
            var sa = new SearchArguments { Result = arg };
            sa.AppendCriterion(string.Format("{0}.{0}.DELETED", arg), "0");
            _iDeloApi.Search(ref sa).Cast<ClassifEntity>().OrderBy(i => i.WEIGHT).Select(v => new UserDictionary
            {
                UserId = 0,
                DictionaryType = dicName,
                ElementId = v.ISN_LCLASSIF.ToString(CultureInfo.InvariantCulture),
                Value = v.CLASSIF_NAME,
                Weight = v.WEIGHT ?? 0
            }).Foreach(result.Add);
            return result;
        }

        IEnumerable<UserDictionary> GetDepList(int userId)
        {
            var list = new List<UserDictionary>();
            using (var conn = new OleDbConnection(_settings.DBConnectionString))
            {
                var isSql = conn.ConnectionString.StartsWith("Provider=SQLOLEDB");
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"SELECT
      l.WEIGHT
      ,d.CLASSIF_NAME
      ,d.SURNAME
      ,d.DUE
      ,d.ISN_NODE
      ,u.NAME
      ,o.CLASSIF_NAME
      ,n.NAME
  FROM LIST_ITEMS l 
  INNER JOIN USER_LISTS u ON u.ISN_LIST=l.ISN_LIST 
  INNER JOIN DEPARTMENT d ON l.REF_ISN=d.ISN_NODE 
  LEFT JOIN ORGANIZ_CL o ON d.ISN_ORGANIZ=o.ISN_NODE
  INNER JOIN DELO_OWNER n ON 1=1
  WHERE d.DELETED=0 AND u.CLASSIF_ID=104 AND u.ISN_LCLASSIF=" + userId + @" and u.NAME LIKE '%ММР%' 
ORDER BY l.WEIGHT";
                    Logger.Debug(cmd.CommandText);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader != null && reader.Read())
                        {
                            try
                            {
                                if (!reader.IsDBNull(0) || reader.IsDBNull(3) || reader.IsDBNull(3))
                                {
                                    var weight = (int)(isSql ? (decimal)reader.GetInt32(0) : reader.GetDecimal(0));
                                    var name = reader.IsDBNull(1) ? "" : reader.GetString(1);
                                    var surname = reader.IsDBNull(2) ? "" : reader.GetString(2);
                                    var due = reader.IsDBNull(3) ? "" : reader.GetString(3);
                                    var elementId = isSql ? (decimal)reader.GetInt32(4) : reader.GetDecimal(4);
                                    var filename = reader.IsDBNull(5) ? "" : reader.GetString(5);
                                    var department = (DEPARTMENT_Entity)_iDeloApi.Load(new DEPARTMENT_Ref(due));
                                    var organization = reader.IsDBNull(6) ? "" : reader.GetString(6);
                                    if (!string.IsNullOrEmpty(organization))
                                        organization = organization.Trim();
                                    if (string.IsNullOrEmpty(organization))
                                        organization = reader.GetString(7);
                                    list.Add(new UserDictionary
                                    {
                                        DictionaryType = "DEPARTMENT_LIST",
                                        ElementId = elementId.ToString(),
                                        Group = filename,
                                        UserId = userId,
                                        Value = string.IsNullOrEmpty(surname) ? name : surname,
                                        Contact = Serializer.SerializeToXml(CreateContact(department)),
                                        Weight = weight,
                                        Organization = organization
                                    });
                                }
                            }
                            catch (Exception x)
                            {
                                Logger.Error(x.Message, x);
                            }
                        }
                    }
                }
            }
            return list;
        }

        public IEnumerable<VisaKind> GetVisaKinds()
        {
            var list = new List<VisaKind>();
            var sa = new SearchArguments { Result = "VISA_TYPE_CL" };
            sa.AppendCriterion(string.Format("{0}.{0}.DELETED", "VISA_TYPE_CL"), "0");
            _iDeloApi.Search(ref sa).Cast<VISA_TYPE_CL_Entity>().OrderBy(i => i.WEIGHT).Select(v => new VisaKind
            {
                Id = v.ISN_LCLASSIF.ToString(),
                Name = v.CLASSIF_NAME
            }).Foreach(list.Add);
            return list;
        }

        Contact CreateContact(DEPARTMENT_Entity department)
        {
            var deloOwnerOrganiz = (DELO_OWNER_Entity)_iDeloApi.Load(new DELO_OWNER_Ref());
            ORGANIZ_CL_Entity organization = null;
            if (!string.IsNullOrEmpty(deloOwnerOrganiz.DUE_ORGANIZ))
            {
                organization = (ORGANIZ_CL_Entity)_iDeloApi.Load(deloOwnerOrganiz.ORGANIZ_Ref);
            }
            Contact contact;
            if (department.ISN_CONTACT.HasValue)
            {
                var isnOrganiz = DueDep2DueOrganiz(department);
                contact = CreateContact(deloOwnerOrganiz, String.IsNullOrEmpty(isnOrganiz) ? null : new ORGANIZ_CL_Ref(isnOrganiz), department.CONTACT_Ref, null);
            }
            else
            {
                contact = CreateContact(deloOwnerOrganiz, department, organization, null);
            }
            return contact;
        }

        string DueDep2DueOrganiz(DEPARTMENT_Entity dep)
        {
            var con = (CONTACT_Entity)_iDeloApi.Load(dep.CONTACT_Ref);
            if (con != null)
                return con.DUE;
            return null;
        }

        public Contact CreateContact(DELO_OWNER_Entity deloOwner, ORGANIZ_CL_Ref organizationRef, CONTACT_Ref contactRef, string officialFio)
        {
            var organization = (ORGANIZ_CL_Entity)_iDeloApi.Load(organizationRef);
            var contact = contactRef == null
                ? organization.CONTACT_List.FirstOrDefault(c => c.ORDERNUM == 0 && c.ORDERNUM != null)
                : organization.CONTACT_List.FirstOrDefault(c => contactRef.SameAs(c.Ref));
            var result = CreateContact(deloOwner, null, organization, contact);
            if (contact.ORDERNUM == 0 && contact.ORDERNUM != null && !string.IsNullOrEmpty(officialFio))
            {
                result.OfficialPerson = new OfficialPerson { FIO = officialFio };
            }
            return result;
        }

        Contact CreateContact(DELO_OWNER_Entity deloOwner, DEPARTMENT_Entity department, ORGANIZ_CL_Entity organization, CONTACT_Entity contact)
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
                              ? new List<Address>(CreateAddress(organization.ZIPCODE, organization.DUE_REGION,
                                                                organization.CITY, organization.ADDRESS))
                              : null
            };
            if (department != null)
            {
                var dep = department;
                if (dep.IS_NODE == 1)
                {
                    department = (DEPARTMENT_Entity)_iDeloApi.Load(dep.ParentRef);
                }
                result.Department = new ContactDepartment
                {
                    LID = department.DUE,
                    Name = department.CLASSIF_NAME,
                    Index = department.DEPARTMENT_INDEX
                };
                result.OfficialPerson = dep.IS_NODE == 1
                                            ? new OfficialPerson
                                                  {
                                                      LID = dep.DUE,
                                                      FIO = dep.SURNAME,
                                                      Post = dep.DUTY,
                                                      Index = dep.DEPARTMENT_INDEX
                                                  }
                                            : null;
                result.Econtact = new List<Econtact>(CreateEcontact("e", dep.IS_NODE == 1 ? dep.E_MAIL : department.E_MAIL));
            }
            if (contact != null)
            {
            	result.Econtact = new List<Econtact>(CreateEcontact("e", contact.E_MAIL));
                if (contact.ORDERNUM > 0 && contact.ORDERNUM != null)
                {
                    var isn = contact.ISN_CONTACT.ToString(CultureInfo.InvariantCulture);
                    if (!string.IsNullOrEmpty(contact.DEPARTMENT))
                    {
                        result.Department = new ContactDepartment {Name = contact.DEPARTMENT};
                        if (string.IsNullOrEmpty(contact.SURNAME) && string.IsNullOrEmpty(contact.DUTY))
                        {
                            result.Department.LID = isn;
                        }
                    }
                    if (!string.IsNullOrEmpty(contact.SURNAME) || !string.IsNullOrEmpty(contact.DUTY))
                    {
                        result.OfficialPerson = new OfficialPerson
                                                    {
                                                        LID = isn,
                                                        FIO = contact.SURNAME,
                                                        Post = contact.DUTY
                                                    };                        
                    }
                }
            }
            return result;
        }

        IEnumerable<Address> CreateAddress(string zipcode, string dueRegion, string city, string addr)
        {
            yield return new Address
                             {
                                 Settlement = city,
                                 ZipCode = zipcode,
                                 Text = addr,
                                 Region = dueRegion == null
                                              ? null
                                              : new Region
                                                    {
                                                        LID = dueRegion
                                                    },
                             };
        }

        IEnumerable<Econtact> CreateEcontact(string type, string address)
        {
        	if (!String.IsNullOrEmpty(address))
            {
                yield return new Econtact()
                {
                    Type = type,
                    Address = XmlHelper.RemoveControlCharacters(address)
                };
        	}
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("", "")]
        private void InitializeComponent()
        {
            this.CanModifyActivities = true;
            System.Workflow.ComponentModel.ActivityBind activitybind1 = new System.Workflow.ComponentModel.ActivityBind();
            this.SaveEntityToDatabase = new System.Workflow.Activities.CodeActivity();
            this.GetEntity = new Briraria.Delo96.WF.Activities.GetEntityActivity();
            // 
            // SaveEntityToDatabase
            // 
            this.SaveEntityToDatabase.Name = "SaveEntityToDatabase";
            this.SaveEntityToDatabase.ExecuteCode += new System.EventHandler(this.SaveEntityToDatabase_ExecuteCode);
            // 
            // activitybind1
            // 
            activitybind1.Name = "EntityExportWorkflow";
            activitybind1.Path = "Entity";
            // 
            // GetEntity
            // 
            this.GetEntity.EntityRef = null;
            this.GetEntity.Name = "GetEntity";
            this.GetEntity.SetBinding(Briraria.Delo96.WF.Activities.GetEntityActivity.EntityProperty, ((System.Workflow.ComponentModel.ActivityBind)(activitybind1)));
            // 
            // EntityExportWorkflow
            // 
            this.Activities.Add(this.GetEntity);
            this.Activities.Add(this.SaveEntityToDatabase);
            this.Name = "EntityExportWorkflow";
            this.CanModifyActivities = false;
        }
    }
}
