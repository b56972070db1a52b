using System;

namespace SOLDEVO.Briefcase.WF.Types
{
    /// <summary>
    /// Тип ошибки
    /// </summary>
    [Serializable]
    public enum CollisionType
    {
        /// <summary>
        /// Нет ошибок 
        /// </summary>
        None,
        /// <summary>
        /// Нарушена безопастность
        /// </summary>
        SecurityFailed,
        /// <summary>
        /// Неверные входные данные
        /// </summary>
        BadInfo,
        /// <summary>
        /// Объект не найден
        /// </summary>
        NotFoundObject,
        /// <summary>
        /// Действие было выполнено 
        /// </summary>
        AlreadyExecute, 
        /// <summary>
        /// Поручение не актуально
        /// </summary>
        NotActual,
        /// <summary>
        /// Нет файлов формата DOCX
        /// </summary>
        NoDocxFiles,
        /// <summary>
        /// Ошибка выполнения действия
        /// </summary>
        ExecActionError,
        /// <summary>
        /// Размеры контроль суммы файлов не совпали
        /// </summary>
        FileSizeNotMatch,
        /// <summary>
        /// Доставлено, не дошло от серки
        /// </summary>
        DeliveredFailed,
        /// <summary>
        /// Доставлено, вышло время получения сообщения от серки.
        /// </summary>
        DeliveredTimeout,
        /// <summary>
        /// ARM неуспешная идентификация
        /// </summary>
        ArmIdentityFailed,
        /// <summary>
        /// Доступ закрыт
        /// </summary>
        AccessDenied,
        /// <summary>
        /// Превышен допустимый размер вложений письма
        /// </summary>
        AttachmentsLengthExceeded
    }
}
