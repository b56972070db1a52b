/*
 * Lists the event kinds, each paired with a Russian DescriptionAttribute label; no values are
 * assigned, so members number from zero in declaration order.
 */
using System.ComponentModel;

namespace SOLDEVO.Briefcase.Common.AdditionalTypes
{
    public enum EventType
    {
        [Description("Ознакомление")]
        Forward,

        [Description("Проект резолюции")]
        ResProject,

        [Description("Виза")]
        Visa,

		[Description("Подпись")]
		Sign,

        [Description("Инициативное поручение")]
        InitiativeResolutionDocument,

        [Description("Пустое")]
        Blank,

        [Description("Проект")]
        Project
    }
}
