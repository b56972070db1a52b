using System.ComponentModel;
using SOLDEVO.Briefcase.Common.AdditionalTypes;

namespace SOLDEVO.Briefcase.WF.Types
{
    /// <summary>
    /// Отображаемые имена типов событий и соответствие действий событиям
    /// </summary>
    public static class EventHelper
    {
        /// <summary>
        /// Наименование типа события (атрибут Description)
        /// </summary>
        public static string GetDisplayName(this EventType eventType)
        {
            return DisplayName(eventType);
        }

        /// <summary>
        /// Тип события, на которое отвечает действие
        /// </summary>
        public static EventType ActionTypeToEventType(ActionType actionType)
        {
            switch (actionType)
            {
                case ActionType.PROCESS_RES_PROJECT:
                    return EventType.ResProject;
                case ActionType.PROCESS_VISA:
                    return EventType.Visa;
                case ActionType.PROCESS_SIGN:
                    return EventType.Sign;
                case ActionType.CREATE_INITIATIVE_RESOLUTION:
                    return EventType.InitiativeResolutionDocument;
                default:
                    // Пересылка и ответ об исполнении отвечают на поручение (ознакомление)
                    return EventType.Forward;
            }
        }

        internal static string DisplayName(object value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attrs = field == null ? null : (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attrs != null && attrs.Length > 0 ? attrs[0].Description : value.ToString();
        }
    }

    /// <summary>
    /// Отображаемые имена действий
    /// </summary>
    public static class ActionTypeHelper
    {
        /// <summary>
        /// Наименование действия (атрибут Description)
        /// </summary>
        public static string GetDisplayName(this ActionType actionType)
        {
            return EventHelper.DisplayName(actionType);
        }
    }
}
