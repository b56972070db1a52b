/*
 * Resolution forwarding modes from None, zero, to All, three; the trailing names are aliases, so
 * for example ResolutionsOnly equals FromTablets and PreAndReg equals All.
 */
using System.ComponentModel;

namespace SOLDEVO.Briefcase.Common
{
    public enum ResolutionForwards
    {
        [Description("Нет")]
        None = 0,

        [Description("С устройств")]
        FromTablets,

        [Description("Из Дела")]
        FromDatabase,

        [Description("Все")]
        All,

        // Имена, под которыми те же значения читаются в 004
        ResolutionsOnly = FromTablets,
        Resolutions = FromTablets,
        Forwards = All,
        RegOnly = FromDatabase,
        PreAndReg = All
    }
}
