/*
 * Parameter value kinds with Russian labels, numbered zero to four; PtOther covers anything
 * outside number, string, date and boolean.
 */
using System.ComponentModel;

namespace SOLDEVO.Briefcase.Common
{
    public enum ParameterTypes
    {
        [Description("Число")]
        PtNumber,

        [Description("Строка")]
        PtString,

        [Description("Дата")]
        PtDate,

        [Description("Логическое")]
        PtBoolean,

        [Description("Другое")]
        PtOther
    }
}
