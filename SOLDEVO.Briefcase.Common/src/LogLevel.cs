/*
 * Log severities ordered from Verbose, zero, to Error, four; Utils.Parse maps single-letter codes
 * onto them.
 */
using System.ComponentModel;

namespace SOLDEVO.Briefcase.Common
{
    public enum LogLevel
    {
        [Description("Подробно")]
        Verbose = 0,

        [Description("Отладка")]
        Debug,

        [Description("Инфо")]
        Info,

        [Description("Предупреждение")]
        Warning,

        [Description("Ошибка")]
        Error
    }
}
