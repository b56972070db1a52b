namespace SOLDEVO.Briefcase.Common
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
 
    using DAL;
    using System.Xml.Serialization;

    /// <summary>
    /// Пользователь - Руководитель
    /// </summary>
    [Serializable]
    public class Chief : User
    {
        /// <summary>
        /// XmlIgnore on a private field has no effect, since XmlSerializer reads only public
        /// members.
        /// </summary>
        [XmlIgnore]
        private string _docgroup;

        /// <summary>
        /// Признак необходимости отправки проектов резолюции
        /// </summary>
        [DisplayName("Отправлять проекты резолюций")]
        public virtual bool ActionResProject { get; set; }

        /// <summary>
        /// Признак необходимости отправки проектов завизирования
        /// </summary>
        [DisplayName("Отправлять проекты на визирование")]
        public virtual bool ActionVisa { get; set; }

        /// <summary>
        /// Признак необходимости отправки проектов подписи
        /// </summary>
        [DisplayName("Отправлять проекты на подпись")]
        public virtual bool ActionSign { get; set; }

        /// <summary>
        /// Признак необходимости пересылки документов для ознакомления
        /// </summary>
        [DisplayName("Пересылать документы на ознакомление")]
        public virtual bool ActionForward { get; set; }

        /// <summary>
        /// Признак необходимости отправки документов для ознакомления помощникам
        /// </summary>
        [DisplayName("Документы на ознакомление отправляет только помощник")]
        public virtual bool WorkerForwardsOnly { get; set; }

        /// <summary>
        /// Признак того, что подписанные документы не удаляются из папки
        /// </summary>
        [DisplayName("Не удалять подписанные документы из папки")]
        public virtual bool DoNotMoveSignedDocuments { get; set; }

        /// <summary>
        /// Копировать контрольные резолюции помощнику
        /// </summary>
        [DisplayName("Отправлять контрольные резолюции")]
        public virtual bool SendControlResolutions { get; set; }

        /// <summary>
        /// Копировать ознакомления резолюциям помощнику
        /// </summary>
        [DisplayName("Отправлять резолюции на ознакомление")]
        [XmlIgnore]
        public virtual ResolutionForwards SendResolutionForwards { get; set; }

        /// <summary>
        /// Serialized in place of SendResolutionForwards under the same element name.
        /// </summary>
        [XmlElement("SendResolutionForwards")]
        public virtual bool SendResForwards
        {
            get
            {
                // True for FromDatabase or All; other values read as false.
                return SendResolutionForwards == ResolutionForwards.FromDatabase || SendResolutionForwards == ResolutionForwards.All;
            }
            set
            {
                // Setting false leaves the current value unchanged, so a deserialized false cannot
                // clear All or FromDatabase.
                if (value)
                {
                    SendResolutionForwards = ResolutionForwards.All;
                }
            }
        }

        /// <summary>
        /// Группа исходящих документов для данного рук-ля
        /// </summary>
        [DisplayName("Группа исходящих документов документов")]
        public virtual string Docgroup
        {
            get
            {
                // A set Group always wins over the stored string, so the setter has no visible
                // effect while Group is non-null.
                return Group != null ? Group.Id : _docgroup;
            }

            set
            {
                _docgroup = value;
            }
        }

        /// <summary>
        /// Гриф рук-ля
        /// </summary>
        [DisplayName("ID грифа доступа")]
        public virtual int? SequrityId { get; set; }

        /// <summary>
        /// Упорядочивать справочники по наименованию
        /// </summary>
        [DisplayName("Сортировка справочников по наименованию")]
        public virtual bool DictionariesOrderByName { get; set; }

        /// <summary>
        /// Использовать папки
        /// </summary>
        [DisplayName("Использовать папки")]
        public virtual bool UseFolders { get; set; }

        /// <summary>
        /// Тип папок
        /// </summary>
        [DisplayName("Тип папок")]
        public virtual FolderBase? FolderBase { get; set; }

        /// <summary>
        /// Ветка рубрикатор для папок
        /// </summary>
        [DisplayName("Ветка рубрикатор для папок")]
        public virtual string RubricsFolder { get; set; }

        /// <summary>
       ///  помощники
       /// </summary>
        [XmlIgnore]
        [DisplayName("Помощники")]
        public virtual IList<Worker> Workers
        {
            get
            {
                // Returns a new filtered list, so adding to the result does not reach
                // WorkersSurrogate; assign the property instead.
                if (WorkersSurrogate != null)
                {
                    return WorkersSurrogate.Where(w => w != null).ToList();
                }
                else
                {
                    // When null, the empty list returned is the stored one, so only this first
                    // call hands back the live list.
                    return WorkersSurrogate = new List<Worker>();
                }
            }

            // Copies the value; null throws.
            set { WorkersSurrogate = value.ToList(); }
        }

        /// <summary>
        /// Суррогат помощников (необходим для правильной сериализации объекта)
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [XmlArray(ElementName = "Workers")]
        public virtual List<Worker> WorkersSurrogate { get; set; }

        /// <summary>
        /// Группа исходящих документов для данного рук-ля
        /// </summary>
        [XmlIgnore]
        [DisplayName("Группа исходящих документов")]
        public virtual DocumentGroup Group { get; set; }

        /// <summary>
        /// Группа рубрик
        /// </summary>
        [DisplayName("Группа рубрик")]
        [XmlIgnore]
        public virtual Rubric Rubric { get; set; }

        /// <summary>
        /// Приоритет
        /// </summary>
        [DisplayName("Приоритет")]
        public virtual bool Priority { get; set; }

        #region Override

        /// <summary>
        /// Chief-only fields are copied only when the source is a Chief; the base copy always runs
        /// first. Docgroup's own string is not copied, only Group.
        /// </summary>
        public override void Copy(User user)
        {
            base.Copy(user);
            if (user is Chief)
            {
                ActionResProject = (user as Chief).ActionResProject;
                ActionForward = (user as Chief).ActionForward;
                ActionSign = (user as Chief).ActionSign;
                ActionVisa = (user as Chief).ActionVisa;
                WorkerForwardsOnly = (user as Chief).WorkerForwardsOnly;
                DoNotMoveSignedDocuments = (user as Chief).DoNotMoveSignedDocuments;
                SendControlResolutions = (user as Chief).SendControlResolutions;
                SendResolutionForwards = (user as Chief).SendResolutionForwards;
                Group = (user as Chief).Group;
                SequrityId = (user as Chief).SequrityId;
                DictionariesOrderByName = (user as Chief).DictionariesOrderByName;
                UseFolders = (user as Chief).UseFolders;
                this.FolderBase = (user as Chief).FolderBase;
                RubricsFolder = (user as Chief).RubricsFolder;
                Priority = (user as Chief).Priority;
            }
        }
        /// <summary>
        /// Equal when both User_Id and Id match.
        /// </summary>
        protected bool Equals(Chief other)
        {
            return this.User_Id == other.User_Id && this.Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Exact type match keeps a Chief from ever equalling a Worker with the same ids.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            return Equals((Chief)obj);
        }

        /// <summary>
        /// GetHashCode comes from User (User_Id), so equal chiefs hash alike in hash-based
        /// collections.
        /// </summary>
        public static bool operator ==(Chief left, Chief right)
        {
            return Object.Equals(left, right);
        }

        public static bool operator !=(Chief left, Chief right)
        {
            return !Object.Equals(left, right);
        }
        #endregion

    }

    /// <summary>
    /// Пользователь - Помощник
    /// </summary>
    [Serializable]
    public class Worker : User
    {
        /// <summary>
        /// Признак - необходимости отправки ошибок обработки сообщений руководителю
        /// </summary>
        [DisplayName("Пересылать ошибки")]
        public virtual bool SendCollision { get; set; }

        /// <summary>
        /// Признак - выгрузки справочников
        /// </summary>
        [DisplayName("Выгружать справочники")]
        public virtual bool ExportLists { get; set; }

        /// <summary>
        /// Признак - дублирования сообщений руководителя
        /// </summary>
        [DisplayName("Дублировать сообщения руководителя")]
        public virtual bool SendParcels { get; set; }

        #region Override

        /// <summary>
        /// Worker fields are copied only when the source is a Worker.
        /// </summary>
        public override void Copy(User user)
        {
            base.Copy(user);
            if (user is Worker)
            {
                SendCollision = (user as Worker).SendCollision;
                ExportLists = (user as Worker).ExportLists;
                SendParcels = (user as Worker).SendParcels;
            }
        }

        /// <summary>
        /// Same both-id rule as Chief; the hash code also comes from User.
        /// </summary>
        protected bool Equals(Worker other)
        {
            return this.User_Id == other.User_Id && this.Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            return Equals((Worker)obj);
        }

        public static bool operator ==(Worker left, Worker right)
        {
            return Object.Equals(left, right);
        }

        public static bool operator !=(Worker left, Worker right)
        {
            return !Object.Equals(left, right);
        }
        #endregion
    }

    /// <summary>
    /// Приглашенный пользователь (внешний пользователь)
    /// </summary>
    [Serializable]
	public class InvitedUser
    {
        [XmlIgnore]
        public virtual Guid Uid { get; set; }
        
        [XmlIgnore]
		public virtual User User { get; set; }

		[XmlAttribute]
		public virtual string Name { get; set; }

		public virtual string Email { get; set; }

		public virtual string Surname { get; set; }
		
		[XmlAttribute]
		public virtual string Id { get; set; }

		[XmlAttribute]
		public virtual string Post { get; set; }
	}
}
