namespace SOLDEVO.Briefcase.Common
{
    using System;
    using System.ComponentModel;

    /// <summary>
    /// Аватар пользователя
    /// </summary>
    public class UserPhoto : IPersistent
    {
        /// <summary>
        /// Id фотографии
        /// </summary>
        public virtual Guid Id { get; set; }

        /// <summary>
        /// Владелец аватара
        /// </summary>
        public virtual User User { get; set; }

        /// <summary>
        /// Размер UserPhoto.Image равен 100x100 точек
        /// </summary>
        public virtual byte[] Image { get; set; }

        /// <summary>
        /// Необходим для синхронизации фотографий
        /// </summary>
        public virtual DateTime Changed { get; set; }
    }

    /// <summary>
    /// Внешний пользователь, может использоваться для создания или наполнения новостей
    /// </summary>
    public class ExternalUser : User
    {
        /// <summary>
        /// Является ли администратором, к примеру, для серверных приложений
        /// </summary>
        [DisplayName("Администратор")]
        public virtual bool IsAdmin { get; set; }
    }
}
