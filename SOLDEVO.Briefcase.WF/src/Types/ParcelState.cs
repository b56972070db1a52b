using System.ComponentModel;

namespace SOLDEVO.Briefcase.WF
{
    /// <summary>
    /// Состояние посылки. Члены идут в порядке, который нужен сравнениям 002 и 004:
    /// Extracted и Ready стоят в очереди задач и меньше Sent (всё от Sent снимает задачу);
    /// от Delivered файлы можно чистить; ответы устройства (Loaded, MessageLoaded, Accepted)
    /// только продвигают состояние; до Archived включительно посылка не удалена;
    /// Finished меньше Withdrawn; отозванная посылка не меньше Rejected.
    /// </summary>
    public enum ParcelState
    {
        New,
        Extracted,
        Converting,
        Ready,
        Sent,
        Registered,
        Informed,
        Delivered,
        Received,
        Loaded,
        MessageLoaded,
        Accepted,
        Read,
        Archived,
        Deleted,
        Finished,
        Rejected,
        RefusalConfirmed,
        Withdrawn,
        Collision,
        OnSendToServer,
        SendToServer
    }

    /// <summary>
    /// Тип информационного сообщения (HttpInfo)
    /// </summary>
    public enum InfoType
    {
        Simple,
        Collision,
        Custom,
        Init,
        Message,
        Reply
    }

    /// <summary>
    /// Результат выдачи файла
    /// </summary>
    public enum FileResult
    {
        Success,
        /// <summary>
        /// То же значение, что Success (под этим именем его возвращает FileUtils)
        /// </summary>
        OK = Success,
        Forbidden,
        NotFound,
        Gone
    }

    /// <summary>
    /// Справочники, выгружаемые на устройство
    /// </summary>
    public enum DictionaryType
    {
        [Description("Подразделения")]
        DicDep,
        [Description("Стандартные тексты")]
        DicStText,
        [Description("Виды виз")]
        DicVisa,
        [Description("Категории резолюций")]
        DicResCat,
        [Description("Статусы исполнения")]
        DicStatReply,
        [Description("Настройки сервера")]
        ServerOptions
    }
}
