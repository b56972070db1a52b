/*
 * Application states with Russian display labels; Utils.Parse maps the optional sixth token of a
 * log line onto them.
 */
using System.ComponentModel;

namespace SOLDEVO.Briefcase.Common
{
    public enum AppState
    {
        [Description("Активно")]
        Active = 0,

        [Description("Неактивно")]
        Inactive = 1,

        [Description("В фоне")]
        Background = 2,

        [Description("Неизвестно")]
        Unknown
    }
}
