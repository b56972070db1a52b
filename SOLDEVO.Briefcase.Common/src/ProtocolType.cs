/*
 * Lists the kinds of protocol record, each with a Russian display text held in a Description
 * attribute.
 */
using System.ComponentModel;

namespace SOLDEVO.Briefcase.Common
{
    /// <summary>
    /// Тип записи протокола
    /// </summary>
    public enum ProtocolType
    {
        [Description("Общая")]
        Common = 0,

        [Description("Информация")]
        Info,

        [Description("Ошибка")]
        Error
    }
}
