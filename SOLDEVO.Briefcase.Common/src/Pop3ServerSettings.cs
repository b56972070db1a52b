using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace SOLDEVO.Briefcase.Common
{
    /// <summary>
    /// Настройки сервера POP3
    /// </summary>
    [Serializable]
    public class Pop3ServerSettings 
    {
        /// <summary>
        /// The host
        /// </summary>
        [DisplayName("Имя/адрес сервера")]
        [Required(ErrorMessage = "Необходимо указать адрес сервера POP3")]
        public virtual string Host { get; set; }

        /// <summary>
        /// gets or sets the port.
        /// </summary>
        [DisplayName("Номер порта")]
        [Range(1, 65535, ErrorMessage = "Значение поля \"Порт POP3\" должно быть в интервале от 1 до 65535")]
        [Required(ErrorMessage = "Необходимо указать номер порта POP3")]
        public virtual int Port { get; set; }

        /// <summary>
        /// Sets the login.
        /// </summary>
        [DisplayName("Имя пользователя")]
        [Required(ErrorMessage = "Необходимо указать имя пользователя POP3")]
        public virtual string Login { get; set; }

        /// <summary>
        /// Sets the password.
        /// </summary>
        [Required(ErrorMessage = "Необходимо указать пароль POP3")]
        [DisplayName("Пароль")]
        public virtual string Password { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [use SSL].
        /// </summary>
        [DisplayName("Использовать шифрование")]
        public virtual string UseSSL { get; set; }
    }
}
