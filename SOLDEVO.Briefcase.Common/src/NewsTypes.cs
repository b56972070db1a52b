/*
 * News item types: News is zero and the default, Notification is one.
 */
using System.ComponentModel;

namespace SOLDEVO.Briefcase.Common
{
    public enum NewsTypes
    {                     
        [Description("Новости")]
        News = 0,
        
        [Description("Информация")]
        Notification
    }
}
