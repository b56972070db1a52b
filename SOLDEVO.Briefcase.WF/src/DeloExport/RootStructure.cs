/*
 * Holds the root of the export XML and the small shared entities it is built from. ExportInfo ties
 * together the header, users, folders, dictionaries, an event and the document list. Its
 * UpdateData runs a method named EventOnExport from a compiled assembly, passing the parts that
 * method asks for by parameter type. It then removes every resource, document and task the method
 * flagged as ignored. Most entities derive from DeloEntity, which supplies UID and LID attributes
 * and an underscore-joined representing string; Contact joins its parts' strings and derives its
 * own LID from an MD5 hash of that text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using SOLDEVO.Briefcase.Common.DAL;

namespace SOLDEVO.Briefcase.WF.DeloExport
{
    [Serializable,XmlRoot]
    public class ExportInfo
    {
        /// <summary>
        /// Header, DocumentList and TaskList are created here because UpdateData and the Specified
        /// properties read their lists without null checks. Users, Folders and Dictionaries stay
        /// null until set.
        /// </summary>
        public ExportInfo()
        {
            Header = new ExportHeader();
            this.DocumentList = new DocumentList();
            this.TaskList = new TaskList();
        }

        [XmlIgnore]
        public string _Version
        {
            get { return _version; }
            set { _version = value; }
        }
        public ExportHeader Header { get; set; }
        /// <summary>
        /// Each list becomes a wrapper element whose items are named User and Folder.
        /// </summary>
        [XmlArrayItem("User")]
        public List<RegisteredUser> Users { get; set; }
        [XmlArrayItem("Folder")]
        public List<UserFolder> Folders { get; set; }
        public Dictionaries Dictionaries { get; set; }
        public Types.Events.Event Event { get; set; }
        public DocumentList DocumentList { get; set; }
        /// <summary>
        /// Leaves DocumentList out of the XML when it holds no documents.
        /// </summary>
        public bool DocumentListSpecified { get { return DocumentList.Document.Count > 0; } }
        /// <summary>
        /// Not serialized at the root, but UpdateData still passes its Task list to the export hook
        /// and prunes ignored tasks from it. The XML carries tasks only through each Document's own
        /// TaskList.
        /// </summary>
        [XmlIgnore]
        public TaskList TaskList { get; set; }
        [XmlIgnore]
        public bool TaskListSpecified { get { return TaskList != null && TaskList.Task != null && TaskList.Task.Count > 0; } }
        [XmlIgnore]
        private string _version;
        /// <summary>
        /// Runs the export hook, then prunes ignored items. It takes the first type in the compiled
        /// assembly, looks up its public EventOnExport method and invokes it with a null target, so
        /// that method must be static. It returns without doing anything when the compile result is
        /// null or the method is missing.
        /// </summary>
        public void UpdateData(System.CodeDom.Compiler.CompilerResults cr, Common.Chief chief)
        {
            if (cr == null) return;
            Type[] types = cr.CompiledAssembly.GetTypes();
            var mi = types[0].GetMethod("EventOnExport");
            if(mi==null) return;
            // Arguments are built in parameter order by type, for by-value and ref parameters
            // alike, and each parameter must be one of the five handled types for the counts to
            // match. For example, a hook declared with List<Document> and Common.Chief receives
            // the live document list and the chief. Because the lists are the objects this
            // instance holds, the hook's Add, Remove and Ignore changes land here directly.
            var pinfo = mi.GetParameters();
            var lPar = new List<object>();
            foreach (var pi in pinfo)
            {
                if (pi.ParameterType == typeof (ExportInfo) || pi.ParameterType == typeof(ExportInfo).MakeByRefType())
                {
                    lPar.Add(this);
                }
                else if (pi.ParameterType == typeof(List<ResourceInfo>) || pi.ParameterType == typeof(List<ResourceInfo>).MakeByRefType())
                {
                    lPar.Add(Header.ResourceList.Resource);
                }
                else if (pi.ParameterType == typeof(List<Document>) || pi.ParameterType == typeof(List<Document>).MakeByRefType())
                {
                    lPar.Add(DocumentList.Document);
                }
                else if (pi.ParameterType == typeof(List<Task>) || pi.ParameterType == typeof(List<Task>).MakeByRefType())
                {
                    lPar.Add(TaskList.Task);
                }
                else if (pi.ParameterType == typeof (Common.Chief))
                {
                    lPar.Add(chief);
                }
            }
            // The hook may set Ignore on resources, documents or tasks; the passes below remove
            // those items afterwards.
            mi.Invoke(null, lPar.ToArray());
            // Matches are copied with ToList before removal, because removing from the list while
            // Where is still enumerating it would throw.
            var ri_ignore = Header.ResourceList.Resource.Where(r => r.Ignore).ToList();
            foreach (var ri in ri_ignore)
            {
                Header.ResourceList.Resource.Remove(ri);
            }
            var ri_ignore_1 = DocumentList.Document.Where(d => d.Ignore).ToList();
            foreach (var ri in ri_ignore_1)
            {
                DocumentList.Document.Remove(ri);
            }
            // Same pruning for the tasks in the root TaskList.
            var ri_ignore_2 = TaskList.Task.Where(d => d.Ignore).ToList();
            foreach (var ri in ri_ignore_2)
            {
                TaskList.Task.Remove(ri);
            }
        }
    }

    [Serializable]
    public class DeloEntity:ICompositeComponent
    {
        /// <summary>
        /// UID and LID become attributes on every derived element.
        /// </summary>
        [XmlAttribute]
        public string UID { get; set; }
        [XmlAttribute]
        public string LID { get; set; }
        /// <summary>
        /// Never serialized; UpdateData uses it to drop documents and tasks after the export hook.
        /// </summary>
        [XmlIgnore]
        public bool Ignore { get; set; }
        /// <summary>
        /// Joins UID and LID with an underscore, so UID 5 and LID 7 give 5_7, and a null part
        /// becomes empty text. Subclasses append their own fields to this string.
        /// </summary>
        public virtual string GetRepresentingString()
        {
            return UID + "_" + LID;
        }
    }

    [Serializable]
    public class Contact:ICompositeComponent
    {
        /// <summary>
        /// When nothing is cached, the value is computed on first read. The representing string is
        /// hashed with MD5, and the 16-byte hash is turned into a 24-character Base64 string,
        /// prefixed with the string's length and an underscore. With all four parts null the string
        /// is three underscores, so the LID is 3_ followed by the hash. The result is cached, so
        /// later changes to the parts do not change it; assigning null or empty forces a
        /// recomputation.
        /// </summary>
        [XmlIgnore]
        public virtual string LID
        {
            get
            {
                if (string.IsNullOrEmpty(_id))
                {
                    var items = GetRepresentingString();
                    var bstring = "";
                    using (var md = System.Security.Cryptography.MD5CryptoServiceProvider.Create())
                    {
                        using (var ms = new System.IO.MemoryStream())
                        {
                            using (var sw = new System.IO.StreamWriter(ms))
                            {
                                sw.Write(items);
                                // StreamWriter encodes the text as UTF-8 without a byte order
                                // mark. Flush pushes the buffered text into the stream; without
                                // it, the stream would still be empty when hashed.
                                sw.Flush();
                                // Rewinds to the start so ComputeHash reads the bytes just
                                // written.
                                ms.Seek(0, SeekOrigin.Begin);
                                var hash = md.ComputeHash(ms);
                                bstring = Convert.ToBase64String(hash);
                            }
                        }
                    }
                    _id = items.Length + "_" + bstring;
                }
                return _id;
            }
            set { _id = value; }
        }
        public Organization Organization { get; set; }
        public ContactDepartment Department { get; set; }
        public OfficialPerson OfficialPerson { get; set; }
        public PrivatePerson Person { get; set; }
        /// <summary>
        /// Addresses and electronic contacts are written as repeated elements directly under the
        /// contact; the constructor starts both lists empty.
        /// </summary>
        [XmlElement]
        public List<Address> Address { get; set; }
        [XmlElement]
        public List<Econtact> Econtact { get; set; }

        public Contact()
        {
            Address = new List<Address>();
            Econtact = new List<Econtact>();
        }

        /// <summary>
        /// Joins the four part strings with underscores and uses empty text for a missing part, so
        /// the string always has four fields. An organization alone gives its own string followed
        /// by three underscores.
        /// </summary>
        public string GetRepresentingString()
        {
            return (Organization==null?"":Organization.GetRepresentingString()) + "_" +
                    (Department == null ? "" : Department.GetRepresentingString()) +"_"+ 
                    (OfficialPerson == null ? "" : OfficialPerson.GetRepresentingString()) + "_" + 
                    (Person == null ? "" : Person.GetRepresentingString());
        }
        [XmlIgnore]
        private string _id;
    }

    [Serializable]
    public class Organization:DeloEntity
    {
        public string ShortName { get; set; }
        public string FullName { get; set; }
        public string INN { get; set; }
        public string OKPO { get; set; }

        /// <summary>
        /// Appends the names and codes after UID and LID. For UID 1, LID 2, ShortName A and nothing
        /// else, the result is 1_2_A___.
        /// </summary>
        public override string GetRepresentingString()
        {
            return base.GetRepresentingString() + "_"+ ShortName + "_" + FullName + "_" + INN + "_" + OKPO;
        }
    }
    [Serializable]
    public class ContactDepartment : DeloEntity
    {
        public string Name { get; set; }
        public string Index { get; set; }

        public override string GetRepresentingString()
        {
            return base.GetRepresentingString() + "_" + Name + "_" + Index;
        }
    }
    [Serializable]
    public class OfficialPerson : DeloEntity
    {
        public string FIO { get; set; }
        public string Post { get; set; }
        public string Index { get; set; }

        /// <summary>
        /// Same pattern as Organization, with FIO, Post and Index appended after UID and LID.
        /// </summary>
        public override string GetRepresentingString()
        {
            return base.GetRepresentingString() + "_" + FIO + "_" + Post + "_" + Index;
        }
    }
    [Serializable]
    public class Address
    {
        public string ZipCode { get; set; }
        public Region Region { get; set; }
        public string Settlement { get; set; }
        public string Text { get; set; }
    }
    [Serializable]
    public class Region : DeloEntity
    {
        [XmlText]
        public string Name { get; set; }
    }
    [Serializable]
    public class Econtact
    {
        [XmlText]
        public string Address { get; set; }
        [XmlAttribute]
        public string Type { get; set; }
    }
    [Serializable]
    public class PrivatePerson : DeloEntity
    {
        public string FIO { get; set; }
        [XmlIgnore]
        public Sex? Sex { get; set; }
        /// <summary>
        /// Element surrogate for the nullable Sex. The Specified flag below keeps the element out
        /// when Sex is null, so the serializer does not reach the getter's Sex.Value.
        /// </summary>
        [XmlElement("Sex")]
        public Sex _xmlSurrogateSex
        {
            get { return Sex.Value; }
            set { Sex = value; }
        }
        [XmlIgnore]
        public bool _xmlSurrogateSexSpecified
        {
            get { return Sex != null; }
            set { if (!value) Sex = null; }
        }
        public string INN { get; set; }
        public Passport Passport { get; set; }

        /// <summary>
        /// A null Sex or Passport contributes empty text, so the number of underscore-separated
        /// fields stays the same.
        /// </summary>
        public override string GetRepresentingString()
        {
            return base.GetRepresentingString() + "_" + FIO + "_" + (Sex==null?"":Sex.Value.ToString()) 
                                                + "_" + INN + "_" + (Passport == null ? "" : Passport.GetRepresentingString());
        }
    }
    [Serializable]
    public class Passport : ICompositeComponent
    {
        public string Series { get; set; }
        public string Number { get; set; }
        public string GivenBy { get; set; }

        /// <summary>
        /// Passport has no UID or LID, so its string is just the series, number and issuer joined
        /// by underscores.
        /// </summary>
        public string GetRepresentingString()
        {
            return Series+ "_" + Number+ "_" + GivenBy;
        }
    }
    /// <summary>
    /// Group and the other small classifier types that follow write their name or text as element
    /// content, with UID and LID as attributes.
    /// </summary>
    [Serializable]
    public class Group:DeloEntity
    {
        [XmlText]
        public string Name { get; set; }
    }
    [Serializable]
    public class Access : DeloEntity
    {
        [XmlText]
        public string Name { get; set; }
    }
    [Serializable]
    public class Rubric : DeloEntity
    {
        [XmlText]
        public string Name { get; set; }
    }
    [Serializable]
    public class LinkType : DeloEntity
    {
        [XmlText]
        public string Name { get; set; }
    }
    [Serializable]
    public class ExecutionStatus : DeloEntity
    {
        [XmlText]
        public string Text { get; set; }
    }
    [Serializable]
    public class Category : DeloEntity
    {
        [XmlText]
        public string Text { get; set; }
    }
    [Serializable]
    public class DeliveryType : DeloEntity
    {
        [XmlText]
        public string Name { get; set; }
    }
}
