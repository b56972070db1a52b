/*
 * News item states with Russian labels, numbered from Created, zero, through Preparing, three, in
 * declaration order.
 */
using System.ComponentModel;

namespace SOLDEVO.Briefcase.Common
{
    public enum NewsStates 
    {                     
        [Description("Создано")]
        Created = 0,
        
        [Description("Одобрено")]
        Approved,

        [Description("Отозвано")]
        Withdrawn,

        [Description("Подготовка")]
        Preparing,
    }
}
