using System.Net.Mail;
using System.ComponentModel.DataAnnotations;

using System.ComponentModel;

namespace SOLDEVO.Briefcase.Common
{
    /// <summary>
    /// Настройки SMTP-сервера
    /// </summary>
    [System.Serializable]
    public class SmtpServerSettings
    {
        /// <summary>
        /// Наименование
        /// </summary>
        [DisplayName("Псевдоним почтового ящика")]
        public virtual string Name { get; set; }

        /// <summary>
        /// Имя почтового ящика SMTP
        /// </summary>
        [Required(ErrorMessage = "Необходимо имя ящика SMTP")]
        [DisplayName("Адрес почтового ящика")]
        public virtual string EmailAddress {get; set;}        

        /// <summary>
        /// Адрес сервера SMTP
        /// </summary>
        [Required(ErrorMessage = "Необходимо адрес сервера SMTP")]
        [DisplayName("Имя/адрес сервера")]
        public virtual string Host {get; set;}

        /// <summary>
        /// Порт SMTP
        /// </summary>
        [Required(ErrorMessage = "Необходимо номер порта SMTP")]
        [System.ComponentModel.DataAnnotations.Range(1, 65535, ErrorMessage="Значение поля \"Порт SMTP\" должно быть в интервале от 1 до 65535")]
        [DisplayName("Номер порта")]
        public virtual int Port { get; set; }

        /// <summary>
        /// Метод авторизации
        /// </summary>
        [DisplayName("Метод авторизации")]
        public virtual string AuthMethod { get; set; }
        
        /// <summary>
        /// Имя пользователя
        /// </summary>
        [DisplayName("Имя пользователя")]
        public virtual string Login { get; set; }

        /// <summary>
        /// Пароль
        /// </summary>
        [DisplayName("Пароль")]
        public virtual string Password { get; set; }

        /// <summary>
        /// Флаг: паковать вложения в ZIP
        /// </summary>
        [DisplayName("Паковать вложения в ZIP")]
        public virtual bool UseZipPackingForEmail { get; set; }

        /// <summary>
        /// Флаг: отправлять каждое вложение отдельным письмом
        /// </summary>
        [DisplayName("Отправлять каждое вложение отдельным письмом")]
        public virtual bool SendEachAttachmentSeparately { get; set; }

        /// <summary>
        /// Использовать SSL
        /// </summary>
        [DisplayName("Использовать шифрование")]
        public virtual string UseSSL { get; set; }
    }       
}
