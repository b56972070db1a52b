namespace SOLDEVO.Briefcase.Common
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;

    
    using SOLDEVO.Briefcase.Common.DAL;
    using System.Xml.Serialization;

    /// <summary>
    /// Базовый абстрактный класс определяющий свойства общие для пользователей (руководителей и секретарей)
    /// </summary>
    [Serializable]
    public class User : IPersistent
    {
        
        // fields
        /// <summary>
        /// Уникальный идентификатор устройства
        /// </summary>
        public virtual Guid User_Id {
            get;
            set;
        }
		
		/// <summary>
		/// Идентификатор корреспондента
		/// </summary>
        public virtual int Id
        {
            get;
            set;
        }

        /// <summary>
        /// Идентификатор электронного адреса рользователя в Бриф-е
        /// </summary>
        [DisplayName("ID")]
        public virtual int UserId {
            get;
            set;
        }

        /// <summary>
        /// Полное имя пользователя
        /// </summary>
        [DisplayName("Полное наименование")]
        public virtual string Name {
            get;
            set;
        }

        /// <summary>
        /// Электронная почта (основная точка обмена сообщениями с сервером)
        /// </summary>
        [Required(ErrorMessage = "Необходимо указать Email/логин")]
        [DisplayName("Email/логин")]
        public virtual string Email
        {
            get;
            set;
        }
        
        [DisplayName("Пароль")]
        public virtual string Password
        {
            get;
            set;
        }

        /// <summary>
        /// Список адресов/логинов для дублированных ответов от Дело.NET 
        /// </summary>
        [DisplayName("Список дублирующих адресов/логинов")]
        public virtual string EmailCopies{ get; set; }

        /// <summary>
        /// Список адресов/логинов для дублированных устройств. Автоматически добавляет EmailCopies в Workder-е 
        /// </summary>
        [DisplayName("Список адресов/логинов для дублирующих устройств")]
        public virtual string MirrorEmails{ get; set; }

        /// <summary>
        /// Фамилия
        /// </summary>
        [DisplayName("ФИО")]
        virtual public string Surname{ get; set; }

        /// <summary>
        /// Признак того, что используется тунелинг по http/https
        /// </summary>
        [DisplayName("Обмен сообщениями по протоколу http/https (WSDL)")]
        virtual public bool HttpTransport { get; set; }

        /// <summary>
        /// Признак того, что при получении задания необходимо сохранить присланный из Дела файл
        /// </summary>
        [DisplayName("Сохранять полученные файлы")]
        virtual public bool PreserveRecievedFiles { get; set; }
        
        /// <summary>
        /// Отдел корреспонда
        /// </summary>
        [XmlIgnore]
		virtual public Department Department
        {
            get;
            set;
        }
		
        /// <summary>
        /// Дата обновления состояния
        /// </summary>
        virtual public DateTime Changed
        {
            get;
            set;
        }

        /// <summary>
        /// Версия приложения пользователя
        /// </summary>
        [DisplayName("Версия приложения")]
        virtual public string ClientVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Версии протокола
        /// </summary>
        [DisplayName("Версия протокола")]
        virtual public string ProtocolVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Версия iOS
        /// </summary>
        [DisplayName("Версия iOS")]
        virtual public string iOSVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Версия устройства
        /// </summary>
        [DisplayName("Версия устройства")]
        virtual public string DeviceVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Признак того, что на устройстве используется jailbreak
        /// </summary>
        [DisplayName("Jailbroken")]
        virtual public bool Jailbroken
        {
            get;
            set;
        }

        /// <summary>
        /// Роли пользователя
        /// </summary>
        [XmlIgnore]
        virtual public IList<UserRole> Roles 
        {
            get;
            set;
        }

        /// <summary>
        /// Группы пользователя (Департаменты, добавленные помощнику и руководителю)
        /// </summary>
        [XmlIgnore]
        virtual public IList<UserGroup> Groups
        {
            get;
            set;
        }

        /// <summary>
        /// Новости, добавленные пользователем
        /// </summary>
        [XmlIgnore]
        virtual public IList<News> News
        {
            get;
            set;
        }

        /// <summary>
        /// String переопределен для поддержки проверки в тестах
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return this.Name;
        }

		// methods
		public virtual User ToUser()
		{
			// Copy carries only Id and Email; every other field keeps its default.
			return new User()
			{
				Id = Id,
				Email = Email,
			};
		}

        /// <summary>
        /// Roles and Groups are shared by reference, not copied element by element. User_Id, Id,
        /// UserId and device fields are left unchanged.
        /// </summary>
        public virtual void Copy(User user)
        {
            this.Email = user.Email;
            this.EmailCopies = user.EmailCopies;
            this.Password = user.Password;
            this.MirrorEmails = user.MirrorEmails;
            this.HttpTransport = user.HttpTransport;
            this.Surname = user.Surname;
            this.Name = user.Name;
            this.Roles = user.Roles;
            this.Groups = user.Groups;
            this.PreserveRecievedFiles = user.PreserveRecievedFiles;
        }

        #region Override

        /// <summary>
        /// Base identity is User_Id, which is also the hash code; Chief and Worker also require the same Id.
        /// </summary>
        protected bool Equals(User other)
        {
            return this.User_Id == other.User_Id;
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
            // Exact runtime type must match, so a User never equals a Chief or ExternalUser with
            // the same User_Id.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            return Equals((User)obj);
        }

        public override int GetHashCode()
        {
            return this.User_Id.GetHashCode();
        }

        public static bool operator ==(User left, User right)
        {
            return Object.Equals(left, right);
        }

        public static bool operator !=(User left, User right)
        {
            return !Object.Equals(left, right);
        }
        #endregion
    }
}
